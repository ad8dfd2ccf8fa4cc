// Stand-in for the camera driver's .NET API: simulated cameras, not the real driver. The devices come
// from the environment variable ACQUIRE_STUB_DEVICES, entries SERIAL:WIDTHxHEIGHT:PIXELFORMAT:FPS
// separated by ';'.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading;

namespace mv.impact.acquire
{
    public enum TDeviceInterfaceLayout
    {
        dilDeviceSpecific,
        dilGenICam
    }

    public enum TAcquisitionStartStopBehaviour
    {
        assbDefault,
        assbUser
    }

    public class Property<T>
    {
        //-----------------------------------------------------------------------------
        internal Property(T value, params T[] validValues)
        //-----------------------------------------------------------------------------
        {
            value_ = value;
            listOfValidValues = new List<T>(validValues);
        }

        //-----------------------------------------------------------------------------
        internal Property(Func<T> reader)
        //-----------------------------------------------------------------------------
        {
            reader_ = reader;
            listOfValidValues = new List<T>();
        }

        /// <summary>
        /// isValid is fixed at true in this stub. The driver's property reports whether the feature
        /// exists on the device.
        /// </summary>
        public bool isValid { get { return true; } }
        public List<T> listOfValidValues { get; private set; }

        //-----------------------------------------------------------------------------
        public T read()
        //-----------------------------------------------------------------------------
        {
            return (reader_ != null) ? reader_() : value_;
        }

        //-----------------------------------------------------------------------------
        public string readS()
        //-----------------------------------------------------------------------------
        {
            return Convert.ToString(read(), CultureInfo.InvariantCulture);
        }

        //-----------------------------------------------------------------------------
        public void write(T value)
        //-----------------------------------------------------------------------------
        {
            value_ = value;
        }

        private T value_;
        private readonly Func<T> reader_;
    }

    public static class DeviceManager
    {
        public static int deviceCount { get { return devices_.Count; } }

        //-----------------------------------------------------------------------------
        public static Device getDevice(int index)
        //-----------------------------------------------------------------------------
        {
            return devices_[index];
        }

        //-----------------------------------------------------------------------------
        static List<Device> createDevices()
        //-----------------------------------------------------------------------------
        {
            string setting = Environment.GetEnvironmentVariable("ACQUIRE_STUB_DEVICES") ?? "STUB0001:640x480:Format8bppIndexed:25;STUB0002:640x480:Format24bppRgb:25";
            List<Device> devices = new List<Device>();
            foreach (string entry in setting.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = entry.Split(':');
                string[] size = parts[1].Split('x');
                devices.Add(new Device(parts[0], int.Parse(size[0]), int.Parse(size[1]), (PixelFormat)Enum.Parse(typeof(PixelFormat), parts[2]), double.Parse(parts[3], CultureInfo.InvariantCulture)));
            }
            return devices;
        }

        private static readonly List<Device> devices_ = createDevices();
    }

    public class Device
    {
        //-----------------------------------------------------------------------------
        internal Device(string serial, int width, int height, PixelFormat pixelFormat, double framesPerSecond)
        //-----------------------------------------------------------------------------
        {
            this.serial = new Property<string>(serial);
            interfaceLayout = new Property<TDeviceInterfaceLayout>(TDeviceInterfaceLayout.dilDeviceSpecific, TDeviceInterfaceLayout.dilDeviceSpecific, TDeviceInterfaceLayout.dilGenICam);
            acquisitionStartStopBehaviour = new Property<TAcquisitionStartStopBehaviour>(TAcquisitionStartStopBehaviour.assbDefault, TAcquisitionStartStopBehaviour.assbDefault, TAcquisitionStartStopBehaviour.assbUser);
            width_ = width;
            height_ = height;
            pixelFormat_ = pixelFormat;
            framesPerSecond_ = framesPerSecond;
        }

        public Property<string> serial { get; private set; }
        public Property<TDeviceInterfaceLayout> interfaceLayout { get; private set; }
        public Property<TAcquisitionStartStopBehaviour> acquisitionStartStopBehaviour { get; private set; }

        //-----------------------------------------------------------------------------
        internal void open()
        //-----------------------------------------------------------------------------
        {
            lock (lock_)
            {
                if (requests_ != null)
                {
                    return;
                }
                if (pixelFormat_ != PixelFormat.Format8bppIndexed && pixelFormat_ != PixelFormat.Format24bppRgb && pixelFormat_ != PixelFormat.Format32bppRgb)
                {
                    throw new ImpactAcquireException(TDMR_ERROR.DMR_PIXEL_FORMAT_NOT_SUPPORTED);
                }
                requests_ = new Request[4];
                for (int i = 0; i < requests_.Length; i++)
                {
                    requests_[i] = new Request(this, i);
                }
                Thread producer = new Thread(produceFrames);
                producer.IsBackground = true;
                producer.Start();
            }
        }

        //-----------------------------------------------------------------------------
        internal int framesInLastSecond()
        //-----------------------------------------------------------------------------
        {
            lock (lock_)
            {
                while (deliveryTimes_.Count > 0 && deliveryTimes_.Peek() < clock_.ElapsedMilliseconds - 1000)
                {
                    deliveryTimes_.Dequeue();
                }
                return deliveryTimes_.Count;
            }
        }

        //-----------------------------------------------------------------------------
        void produceFrames()
        //-----------------------------------------------------------------------------
        {
            double period_ms = 1000.0 / framesPerSecond_;
            double nextFrame_ms = 0;
            for (int frameNr = 0; ; )
            {
                nextFrame_ms = Math.Max(nextFrame_ms + period_ms, clock_.ElapsedMilliseconds);
                int wait_ms = (int)(nextFrame_ms - clock_.ElapsedMilliseconds);
                if (wait_ms > 0)
                {
                    Thread.Sleep(wait_ms);
                }
                lock (lock_)
                {
                    // In user mode frames come only between acquisitionStart and acquisitionStop,
                    // else whenever a request is queued.
                    if (queue_.Count > 0 && (acquisitionStarted_ || acquisitionStartStopBehaviour.read() != TAcquisitionStartStopBehaviour.assbUser))
                    {
                        Request request = queue_.Dequeue();
                        fillTestImage(request, frameNr++);
                        request.requestResult.write("OK");
                        request.state_ = TRequestState.rsReady;
                        results_.Enqueue(request);
                        deliveryTimes_.Enqueue(clock_.ElapsedMilliseconds);
                        Monitor.PulseAll(lock_);
                    }
                }
            }
        }

        //-----------------------------------------------------------------------------
        void fillTestImage(Request request, int frameNr)
        //-----------------------------------------------------------------------------
        {
            // The request's buffer is a bitmap of its own, made anew once the application has
            // disposed it: libgdiplus cannot draw a 24-bit bitmap over outside memory.
            if (request.buffer_ == null)
            {
                request.buffer_ = new Bitmap(width_, height_, pixelFormat_);
                if (pixelFormat_ == PixelFormat.Format8bppIndexed)
                {
                    ColorPalette palette = request.buffer_.Palette;
                    for (int i = 0; i < palette.Entries.Length; i++)
                    {
                        palette.Entries[i] = Color.FromArgb(i, i, i);
                    }
                    request.buffer_.Palette = palette;
                }
            }
            // A diagonal ramp per colour channel that moves with each frame; a fourth byte is opaque.
            BitmapData data = request.buffer_.LockBits(new Rectangle(0, 0, width_, height_), ImageLockMode.WriteOnly, pixelFormat_);
            byte[] row = new byte[data.Stride];
            int bytesPerPixel = Image.GetPixelFormatSize(pixelFormat_) / 8;
            for (int y = 0; y < height_; y++)
            {
                for (int x = 0; x < width_; x++)
                {
                    for (int channel = 0; channel < bytesPerPixel; channel++)
                    {
                        row[x * bytesPerPixel + channel] = (channel == 3) ? (byte)255 : (byte)(x + y * (channel + 1) + 4 * frameNr);
                    }
                }
                Marshal.Copy(row, 0, data.Scan0 + y * data.Stride, data.Stride);
            }
            request.buffer_.UnlockBits(data);
        }

        internal readonly object lock_ = new object();
        internal readonly int width_;
        internal readonly int height_;
        internal readonly PixelFormat pixelFormat_;
        internal Request[] requests_ = null;
        internal readonly Queue<Request> queue_ = new Queue<Request>();
        internal readonly Queue<Request> results_ = new Queue<Request>();
        internal bool acquisitionStarted_ = false;
        private readonly double framesPerSecond_;
        private readonly Stopwatch clock_ = Stopwatch.StartNew();
        private readonly Queue<long> deliveryTimes_ = new Queue<long>();
    }
}
