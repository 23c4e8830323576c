/*
 * Supplies camera objects and image helpers. The factory builds an Emgu CV capture device and
 * falls back to MockCamera on failure. The static helpers compare images by SHA-256 hash and list
 * video input device names through COM device enumeration. EmguCapture starts capture on a
 * background task only when that list is non-empty, and raises FrameChanged for each grabbed
 * frame. A 60-second timer watches the time of the last frame and restarts capture when none
 * arrives, while alertSent limits alerts to one per outage plus one on recovery.
 */
using NLog;
using Service.Configuration.Enums;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;



namespace Service.Device
{
    public static class Camera
    {
        private const string serviceName = "Camera";

        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public static ICamera Factory(Configuration.IConfigurationService configurationService, IDeviceService deviceService)
        {
            ICamera result = null;
            // Without settings the size is 640x360; the log line prints it height first, as
            // 360x640.
            int height = configurationService.GetValue(SettingNames.DEVICES_CAMERAHEIGHT, 360);
            int width = configurationService.GetValue(SettingNames.DEVICES_CAMERAWIDTH, 640);

            logger.Info($"{serviceName} loading config HxW {height}x{width}, selecting device");

            try
            {
                // The constructor only stores the size and creates the timer; the device is looked
                // up and opened later, in Start.
                result = new EmguCapture(width, height);

            }
            catch (Exception ex)
            {
                result = new MockCamera();
                logger.Error(ex, deviceService.CreateDeviceServiceAlert("DeviceAlert", $"{serviceName} Failure - Failed to initialize"));
            }

            return result;
        }

        /// <summary>
        /// reference - https://stackoverflow.com/questions/26332014/how-do-i-compare-two-images-to-see-if-they-are-identical-or-not-net-c-sharp
        /// </summary>
        public static byte[] ShaHash(this Image image)
        {
            // The hash covers the bytes ImageConverter produces for the image, not raw pixel data
            // read here.
            byte[] imageBytes = (byte[])new ImageConverter().ConvertTo(image, typeof(byte[]));
            return System.Security.Cryptography.SHA256.Create().ComputeHash(imageBytes);
        }

        /// <summary>
        /// The cheap dimension checks run first, and hashing happens only for images of the same
        /// size. Both hashes are 32 bytes, so indexing hashB by hashA's index stays in range, and
        /// the result is true only when no byte differs.
        /// </summary>
        public static bool AreEqual(Image imageA, Image imageB)
        {
            if (imageA.Width != imageB.Width) return false;
            if (imageA.Height != imageB.Height) return false;

            byte[] hashA = imageA.ShaHash();
            byte[] hashB = imageB.ShaHash();

            return !hashA.Where((nextByte, index) => nextByte != hashB[index]).Any();
        }

        /// <summary>
        /// Class ID handed to Type.GetTypeFromCLSID to create the device enumerator.
        /// </summary>
        internal static readonly Guid SystemDeviceEnum = new Guid(0x62BE5D10, 0x60EB, 0x11d0, 0xBD, 0x3B, 0x00, 0xA0, 0xC9, 0x11, 0xCE, 0x86);
        /// <summary>
        /// Category handed to CreateClassEnumerator to select video input devices.
        /// </summary>
        internal static readonly Guid VideoInputDevice = new Guid(0x860BB310, 0x5D01, 0x11d0, 0xBD, 0x3B, 0x00, 0xA0, 0xC9, 0x11, 0xCE, 0x86);

        #region ComInterfaces
        /// <summary>
        /// PreserveSig on these COM interface methods returns the HRESULT as an int instead of
        /// turning a failure into an exception.
        /// </summary>
        [System.Runtime.InteropServices.ComImport()]
        [System.Runtime.InteropServices.Guid("29840822-5B84-11D0-BD3B-00A0C911CE86")]
        [System.Runtime.InteropServices.InterfaceType(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown)]
        internal interface ICreateDevEnum
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
            int CreateClassEnumerator([System.Runtime.InteropServices.In()] ref System.Guid type, out System.Runtime.InteropServices.ComTypes.IEnumMoniker enumMoniker, [System.Runtime.InteropServices.In()] int flags);
        }

        /// <summary>
        /// Only Read is called in this class.
        /// </summary>
        [System.Runtime.InteropServices.ComImport()]
        [System.Runtime.InteropServices.Guid("55272A00-42CB-11CE-8135-00AA004BB851")]
        [System.Runtime.InteropServices.InterfaceType(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown)]
        internal interface IPropertyBag
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
            int Read([System.Runtime.InteropServices.In()][System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] string propertyName, [System.Runtime.InteropServices.In()][System.Runtime.InteropServices.Out()][System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)] ref object pVar, [System.Runtime.InteropServices.In()] nint pErrorLog);

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
            int Write([System.Runtime.InteropServices.In()][System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] string propertyName, [System.Runtime.InteropServices.In()][System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)] ref object pVar);
        }
        #endregion

        /// <summary>
        /// Returns the friendly names of video input devices in enumeration order. The list is
        /// empty when no enumerator is returned or when enumeration throws, and errors are logged,
        /// not rethrown.
        /// </summary>
        public static List<string> GetWebCameras()
        {
            List<string> cams = new List<string>();
            object comObj = null;
            System.Runtime.InteropServices.ComTypes.IEnumMoniker enumMon = null;
            // Next is asked for one moniker per call, so only the first slot is ever filled.
            System.Runtime.InteropServices.ComTypes.IMoniker[] devMon = new System.Runtime.InteropServices.ComTypes.IMoniker[100];

            try
            {
                // Get device enumerator
                ICreateDevEnum enumDev = (ICreateDevEnum)Activator.CreateInstance(Type.GetTypeFromCLSID(SystemDeviceEnum));

                Guid propertyBagId;
                Guid videoInputCategory = VideoInputDevice;
                // Get video devices
                enumDev.CreateClassEnumerator(ref videoInputCategory, out enumMon, 0);
                // Get device's property bag interface
                propertyBagId = typeof(IPropertyBag).GUID;

                // A null enumerator skips the loop and leaves the list empty.
                if (enumMon != null)
                {
                    // Next returns 0 while it fetched a moniker; any other value ends the loop.
                    while ((enumMon.Next(1, devMon, System.IntPtr.Zero) == 0))
                    {
                        // Binding to storage yields the device's property bag, from which its name
                        // is read.
                        devMon[0].BindToStorage(null, null, ref propertyBagId, out comObj);
                        IPropertyBag propertyBag = (IPropertyBag)comObj;

                        object friendlyName = "";

                        // Read device name
                        propertyBag.Read("FriendlyName", ref friendlyName, System.IntPtr.Zero);
                        cams.Add((string)friendlyName);

                        // Each pass releases its property bag and moniker; comObj is set to null
                        // so the finally block does not release the same object again.
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(comObj);
                        comObj = null;
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(devMon[0]);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "An unhandled exception has occurred");
            }
            finally
            {
                // Releases a property bag left over when an exception interrupted the loop.
                if (comObj != null)
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(comObj);
                    comObj = null;
                }

                if (enumMon != null)
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(enumMon);
                }
                enumMon = null;
                devMon = null;
            }

            return cams;
        }
    }
    /// <summary>
    /// Camera built on Emgu CV's VideoCapture, with a watchdog timer that restarts capture when
    /// frames stop arriving.
    /// </summary>
    internal class EmguCapture : DeviceAbstract, ICamera
    {
        private Emgu.CV.VideoCapture videoCapture;
        /// <summary>
        /// One buffer that every Retrieve call writes into.
        /// </summary>
        private Emgu.CV.Mat frame;
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// True from a successful start until Stop or a watchdog restart.
        /// </summary>
        private bool status;

        public event EventHandler<Bitmap> FrameChanged;
        public override event EventHandler<DeviceAlertArgs> DeviceAlert;

        /// <summary>
        /// Ticks every interval milliseconds while running; Stop halts it and the background task
        /// in Start starts it again.
        /// </summary>
        private Timer timeoutTimer;
        private int width;
        private int height;
        private double interval;

        /// <summary>
        /// Starts at MinValue, so when no frame ever arrives, the first tick, 60 s after Start,
        /// triggers a restart.
        /// </summary>
        private DateTime lastFrame;
        /// <summary>
        /// Shared by the watchdog, the frame handler and Start, so each outage raises one alert and
        /// the first frame afterwards raises one recovery alert.
        /// </summary>
        private bool alertSent;

        public EmguCapture(int width = 640, int height = 360)
        {
            this.width = width;
            this.height = height;

            frame = new Emgu.CV.Mat();
            // 60000 ms is both the timer period and the longest gap allowed between frames.
            interval = 60000;
            timeoutTimer = new Timer(interval);
            timeoutTimer.Elapsed += TimeoutTimer_Elapsed;
            lastFrame = DateTime.MinValue;
        }

        /// <summary>
        /// Example: last frame at t=10 s and a tick at t=75 s gives 70 s &lt; 75 s, so capture
        /// restarts; a last frame at t=20 s gives 80 s, which is not earlier, so capture keeps
        /// running.
        /// </summary>
        private void TimeoutTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (lastFrame.AddMilliseconds(interval) < DateTime.Now)
            {
                string errorMessage = $"Camera - Error: No frames in {interval}ms - restarting camera";
                logger.Error(errorMessage);

                if (!alertSent)
                {
                    DeviceAlert?.Invoke(this, new DeviceAlertArgs($"DeviceAlert", errorMessage));
                    alertSent = true;
                }

                // Stop halts the timer and disposes the capture; Start then looks for devices
                // again and restarts the timer from its background task.
                status = false;
                Stop();
                Start();
            }
        }

        private void VideoCapture_ImageGrabbed(object sender, EventArgs e)
        {
            // Copies the frame just grabbed into the shared Mat.
            videoCapture.Retrieve(frame);

            // Each read of Bitmap makes a new bitmap, so it is read once
            Bitmap bitmap = frame.Bitmap;
            // Only a non-null bitmap refreshes lastFrame, so empty grabs still count as missing
            // frames for the watchdog.
            if (bitmap != null)
            {
                lastFrame = DateTime.Now;
                FrameChanged?.Invoke(this, bitmap);

                if (alertSent)
                {
                    string message = $"Camera has come back online";
                    DeviceAlert?.Invoke(this, new DeviceAlertArgs($"DeviceAlert", message));
                    logger.Info(message);
                    alertSent = false;
                }
            }
        }

        /// <summary>
        /// Returns at once, with device lookup and opening done on a task, so Status stays false
        /// until that task finishes. The device list decides whether to start and supplies the name
        /// that is logged, but capture always opens device index 0.
        /// </summary>
        public override void Start()
        {
            Task.Factory.StartNew(() =>
            {
                List<string> cams = Camera.GetWebCameras();

                if (cams.Count > 0)
                {
                    string all = string.Join(", ", cams);
                    logger.Info($"Detected ({all}) Starting " + cams[0]);

                    videoCapture = new Emgu.CV.VideoCapture(0);
                    videoCapture.SetCaptureProperty(Emgu.CV.CvEnum.CapProp.FrameWidth, width);
                    videoCapture.SetCaptureProperty(Emgu.CV.CvEnum.CapProp.FrameHeight, height);
                    videoCapture.ImageGrabbed += VideoCapture_ImageGrabbed;

                    videoCapture.Start();
                    status = true;
                    logger.Info("Camera: " + cams[0] + " started");
                }
                else
                {
                    // With no camera, one alert is sent; the timer still starts, so the watchdog
                    // retries Start every 60 s without repeating the alert.
                    if (!alertSent)
                    {
                        string errorMessage = $"No cameras detected, please attach camera";
                        DeviceAlert?.Invoke(this, new DeviceAlertArgs($"DeviceAlert", errorMessage));
                        logger.Error(errorMessage);
                        alertSent = true;
                    }
                }

                timeoutTimer.Start();
            });
        }

        public override bool Status()
        {
            return status;
        }

        /// <summary>
        /// The null check lets this run when capture never started, including a watchdog Stop after
        /// Start found no camera.
        /// </summary>
        public override void Stop()
        {
            timeoutTimer.Stop();

            if (videoCapture != null)
            {
                videoCapture.Stop();
                videoCapture.ImageGrabbed -= VideoCapture_ImageGrabbed;
                videoCapture.Dispose();
            }

            status = false;
        }
    }
}
