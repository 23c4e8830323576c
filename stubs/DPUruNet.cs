/*
 * Stand-in for DigitalPersona's DPUruNet (the U.are.U 4500 fingerprint reader), which no package
 * registry serves. One reader is attached while the folder named by the environment variable
 * DPURUNET_READER exists. After CaptureAsync the reader keeps capturing until CancelCapture (or
 * Dispose), its status DP_STATUS_BUSY meanwhile: each file put into that folder is a finger on the
 * reader, one after another: On_Captured is raised on another thread with the file's bytes as the
 * Fid (a good capture when it has any bytes, else a failed one), and the file is removed.
 * FeatureExtraction.CreateFmdFromFid makes the Fmd from the Fid's bytes (a SHA-256 digest).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace DPUruNet
{
    public static class Constants
    {
        public enum ResultCode
        {
            DP_SUCCESS,
            DP_FAILURE,
            DP_DEVICE_FAILURE,
        }

        public enum CaptureQuality
        {
            GOOD,
            NO_FINGER,
        }

        public enum CapturePriority
        {
            DP_PRIORITY_EXCLUSIVE,
        }

        public enum CaptureProcessing
        {
            DP_IMG_PROC_DEFAULT,
        }

        public enum ReaderStatuses
        {
            DP_STATUS_READY,
            DP_STATUS_BUSY,
        }

        public static class Formats
        {
            public enum Fid
            {
                ANSI,
            }

            public enum Fmd
            {
                ANSI,
            }
        }
    }

    public class Fid
    {
        public byte[] Bytes { get; }

        public Fid(byte[] bytes)
        {
            Bytes = bytes;
        }
    }

    public class Fmd
    {
        public byte[] Bytes { get; }

        public Fmd(byte[] bytes)
        {
            Bytes = bytes;
        }
    }

    public class DataResult<T>
    {
        public Constants.ResultCode ResultCode { get; set; }
        public T Data { get; set; }
    }

    public class CaptureResult
    {
        public Constants.ResultCode ResultCode { get; set; }
        public Constants.CaptureQuality Quality { get; set; }
        public Fid Data { get; set; }
    }

    public static class FeatureExtraction
    {
        /// <summary>
        /// The format argument is ignored and the Fmd is a hash of the raw bytes, so only
        /// byte-identical files give equal Fmds; DPUruNet instead extracts features from the
        /// fingerprint image.
        /// </summary>
        public static DataResult<Fmd> CreateFmdFromFid(Fid fid, Constants.Formats.Fmd format)
        {
            return new DataResult<Fmd>
            {
                ResultCode = Constants.ResultCode.DP_SUCCESS,
                Data = new Fmd(SHA256.HashData(fid.Bytes))
            };
        }
    }

    public class ReaderCollection : List<Reader>
    {
        public static ReaderCollection GetReaders()
        {
            var readers = new ReaderCollection();
            if (Reader.FolderExists())
            {
                readers.Add(new Reader());
            }
            return readers;
        }
    }

    public class ReaderStatus
    {
        public Constants.ReaderStatuses Status { get; set; }
    }

    public class Capabilities
    {
        public int[] Resolutions { get; } = { 500 };
    }

    public class Reader : IDisposable
    {
        public delegate void CaptureCallback(CaptureResult result);

        public event CaptureCallback On_Captured;

        private CancellationTokenSource capture;

        public string Description { get; } = "DPURUNET_READER";

        public Capabilities Capabilities { get; } = new Capabilities();

        public ReaderStatus Status { get; private set; }

        internal static bool FolderExists()
        {
            string folder = Environment.GetEnvironmentVariable("DPURUNET_READER");
            return !string.IsNullOrEmpty(folder) && Directory.Exists(folder);
        }

        public Constants.ResultCode Open(Constants.CapturePriority priority)
        {
            if (!FolderExists())
            {
                return Constants.ResultCode.DP_DEVICE_FAILURE;
            }
            Status = new ReaderStatus { Status = Constants.ReaderStatuses.DP_STATUS_READY };
            return Constants.ResultCode.DP_SUCCESS;
        }

        /// <summary>
        /// Only the folder's presence decides the result, and Status is left as it was; DPUruNet's
        /// GetStatus also refreshes the Status property.
        /// </summary>
        public Constants.ResultCode GetStatus()
        {
            return FolderExists() ? Constants.ResultCode.DP_SUCCESS : Constants.ResultCode.DP_DEVICE_FAILURE;
        }

        /// <summary>
        /// The format, processing and resolution arguments are ignored here, whereas DPUruNet uses
        /// them to shape the captured image.
        /// </summary>
        public Constants.ResultCode CaptureAsync(Constants.Formats.Fid format, Constants.CaptureProcessing processing, int resolution)
        {
            CancelCapture();
            var cts = new CancellationTokenSource();
            capture = cts;
            string folder = Environment.GetEnvironmentVariable("DPURUNET_READER");
            Status.Status = Constants.ReaderStatuses.DP_STATUS_BUSY;
            Task.Run(() =>
            {
                while (!cts.Token.WaitHandle.WaitOne(100))
                {
                    string file = FolderExists() ? Directory.GetFiles(folder).OrderBy(name => name, StringComparer.Ordinal).FirstOrDefault() : null;
                    if (file != null)
                    {
                        byte[] bytes = File.ReadAllBytes(file);
                        File.Delete(file);
                        On_Captured?.Invoke(new CaptureResult
                        {
                            ResultCode = bytes.Length > 0 ? Constants.ResultCode.DP_SUCCESS : Constants.ResultCode.DP_FAILURE,
                            Quality = bytes.Length > 0 ? Constants.CaptureQuality.GOOD : Constants.CaptureQuality.NO_FINGER,
                            Data = new Fid(bytes)
                        });
                    }
                }
            });
            return Constants.ResultCode.DP_SUCCESS;
        }

        public Constants.ResultCode CancelCapture()
        {
            capture?.Cancel();
            return Constants.ResultCode.DP_SUCCESS;
        }

        public void Dispose()
        {
            CancelCapture();
        }
    }
}
