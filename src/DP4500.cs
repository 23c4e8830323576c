/*
 * Drives a fingerprint reader through the DPUruNet library and republishes good captures as
 * FingerprintScanned events. The constructor needs at least one attached reader and reads the
 * match threshold from configuration. Start launches a background poller that opens the first
 * reader and starts asynchronous capture. Every ten seconds the poller checks that reader and
 * tears it down on a failed status, so the next pass reopens it. Captures arrive on
 * Reader_On_Captured, which extracts an ANSI feature template and raises the event. Stop cancels
 * the poller and releases the reader, and Status reports whether an open reader is ready or busy.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Service.Configuration.Enums;
using Service.Configuration;
using DPUruNet;
using NLog;

namespace Service.Device
{
    public class DP4500: DeviceAbstract, IFingerprintScanner, IDevice
    {
        private static readonly NLog.Logger logger = LogManager.GetCurrentClassLogger();
        private ReaderCollection readers;
        private Reader reader;
        private CancellationTokenSource cts;
        private TaskScheduler scheduler;
        private const string deviceName = "DigitalPersona 4500";
        public event EventHandler<FingerprintData> FingerprintScanned;
        /// <summary>
        /// Always a positive value once the constructor finishes.
        /// </summary>
        private readonly int comparisonThreshold;

        public DP4500(IConfigurationService configurationService)
        {
            // The constructor throws when no reader is attached, so callers must be ready to catch
            // it.
            readers = ReaderCollection.GetReaders();
            if (readers.Any() == false)
            {
                throw new Exception("No fingerprint scanner hardware detected on the system. Please re-check connections and retry");
            }

            const int maxScoreValue = Int32.MaxValue;
            int value = configurationService.GetValue(SettingNames.DEVICES_DP4500COMPARISONTHRESHOLD, 10000);
            // The upper bound always holds for an int, so in effect only positive values are
            // accepted; a configured 0 or -5 falls back to 10000.
            if (value > 0 && value <= maxScoreValue)
            {
                logger.Info($"FingerprintScanner {deviceName} loaded config, setting comparison score match threshold: {value}");
                comparisonThreshold = value;
            }
            else {
                comparisonThreshold = 10000;
                logger.Warn($"FingerprintScanner {deviceName} loaded config setting comparison score match threshold: {value} Not within acceptable range (0 > <= 2^31-1) defaulting to {comparisonThreshold}");
            }
        }

        // On_Captured callback
        private void Reader_On_Captured(CaptureResult capture)
        {
            // Exceptions are logged rather than rethrown because this method runs as the SDK's
            // capture callback.
            try
            {
                logger.Info($"FingerprintScanner On_Captured - A new fingerprint has been scanned with result code: {capture.ResultCode}, capture quality: {capture.Quality}");
                // Only a successful capture of GOOD quality goes on to template extraction; any
                // other result is just logged.
                if ((capture.ResultCode == Constants.ResultCode.DP_SUCCESS) && (capture.Quality == Constants.CaptureQuality.GOOD))
                {
                    // Converts the raw ANSI image (FID) into an ANSI feature template (FMD); the
                    // event carries both, so subscribers get the template and the image together.
                    DataResult<Fmd> fmdResult = FeatureExtraction.CreateFmdFromFid(capture.Data, Constants.Formats.Fmd.ANSI);
                    if (fmdResult.ResultCode == Constants.ResultCode.DP_SUCCESS)
                    {
                        FingerprintScanned?.Invoke(this, 
                            new FingerprintData()
                            {
                                Fmd = fmdResult.Data,
                                Fid = capture.Data
                            });
                    }
                }
                logger.Info($"FingerprintScanner On_Captured - Reader Status: {reader?.Status?.Status}");
            }
            catch (Exception ex)
            {
                logger.Error(ex, "FingerprintScanner On_Captured Error - An unhandled exception has occurred during fingerprint capture");
            }
        }

        private void CapturePoller()
        {
            // Runs until Stop cancels the token; each pass either checks the open reader or tries
            // to open one.
            while (cts.IsCancellationRequested == false)
            {
                try
                {
                    if (reader != null)
                    {
                        // A failed status is treated as a lost connection: the handler is detached
                        // and the reader is disposed and set to null, so the next pass, ten
                        // seconds later, reopens from a fresh enumeration.
                        if (reader.GetStatus() != Constants.ResultCode.DP_SUCCESS)
                        {
                            logger.Info($"Lost Connection to Fingerprint Reader: {reader.Description}");
                            if (reader != null)
                            {
                                reader.On_Captured -= Reader_On_Captured;
                                reader.CancelCapture();
                                reader.Dispose();
                                reader = null;
                            }
                        }
                    }
                    else
                    {
                        // Enumerates again because a reconnected device can show up as a new
                        // entry; the first reader found is taken and opened exclusively.
                        readers = ReaderCollection.GetReaders();
                        reader = readers.FirstOrDefault();
                        reader.Open(Constants.CapturePriority.DP_PRIORITY_EXCLUSIVE);
                        // Picks the highest supported resolution, e.g. from 500 and 1000 DPI it
                        // chooses 1000.
                        var selectedRes = reader.Capabilities.Resolutions
                            .OrderByDescending(item => item)
                            .FirstOrDefault();
                        logger.Info($"Starting Fingerprint Reader: {reader.Description} @ Resolution(DPI): {selectedRes}");
                        reader.CaptureAsync(Constants.Formats.Fid.ANSI, Constants.CaptureProcessing.DP_IMG_PROC_DEFAULT, selectedRes);
                        // The handler stays attached until the status check or Stop removes it.
                        reader.On_Captured += Reader_On_Captured;
                    }
                }
                catch (Exception ex)
                {
                    // A failure in any pass is only logged; the loop goes on and tries again after
                    // the wait.
                    logger.Error(ex, "An unhandled exeption has occurred while polling the fingerprint reader");
                }
                // Waits ten seconds on the token's wait handle, so a Cancel from Stop ends the
                // wait at once instead of after the full delay.
                cts.Token.WaitHandle.WaitOne(1000 * 10);
            }
        }

        public override void Start()
        {
            cts = new CancellationTokenSource();
            scheduler = TaskScheduler.Default;
            // LongRunning asks the default scheduler for a dedicated thread, since the poller
            // loops until cancelled; a token already cancelled keeps the task from starting.
            Task.Factory.StartNew(
                () => { CapturePoller(); },
                cts.Token,
                TaskCreationOptions.LongRunning,
                scheduler);
        }

        public override void Stop()
        {
            // Cancelling first ends the poller loop; the reader is then released the same way the
            // poller does after a lost connection.
            cts.Cancel();
            if (reader != null)
            {
                reader.On_Captured -= Reader_On_Captured;
                reader.CancelCapture();
                reader.Dispose();
                reader = null;
            }
        }

        public override bool Status()
        {
            bool status = false;
            if (reader != null)
            {
                // True only with an open reader whose status is READY or BUSY; no reader, a null
                // status or any other state gives false.
                status = reader.Status != null && (reader.Status.Status == Constants.ReaderStatuses.DP_STATUS_READY || reader.Status.Status == Constants.ReaderStatuses.DP_STATUS_BUSY);
            }
            return status;
        }
    }
}
