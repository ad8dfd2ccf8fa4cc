// Stand-in for the camera driver's .NET API: requests and statistics of the simulated cameras, not
// the real driver.
using System;
using System.Diagnostics;
using System.Drawing;
using System.Threading;

namespace mv.impact.acquire
{
    enum TRequestState
    {
        rsIdle,
        rsQueued,
        rsReady,
        rsHeld
    }

    public class FunctionInterface
    {
        //-----------------------------------------------------------------------------
        public FunctionInterface(Device device)
        //-----------------------------------------------------------------------------
        {
            device.open();
            dev_ = device;
        }

        //-----------------------------------------------------------------------------
        public int imageRequestSingle()
        //-----------------------------------------------------------------------------
        {
            lock (dev_.lock_)
            {
                foreach (Request request in dev_.requests_)
                {
                    if (request.state_ == TRequestState.rsIdle)
                    {
                        request.state_ = TRequestState.rsQueued;
                        dev_.queue_.Enqueue(request);
                        return (int)TDMR_ERROR.DMR_NO_ERROR;
                    }
                }
                return (int)TDMR_ERROR.DMR_NO_FREE_REQUEST;
            }
        }

        //-----------------------------------------------------------------------------
        public int acquisitionStart()
        //-----------------------------------------------------------------------------
        {
            lock (dev_.lock_)
            {
                dev_.acquisitionStarted_ = true;
            }
            return (int)TDMR_ERROR.DMR_NO_ERROR;
        }

        //-----------------------------------------------------------------------------
        public int acquisitionStop()
        //-----------------------------------------------------------------------------
        {
            lock (dev_.lock_)
            {
                dev_.acquisitionStarted_ = false;
            }
            return (int)TDMR_ERROR.DMR_NO_ERROR;
        }

        //-----------------------------------------------------------------------------
        public int imageRequestWaitFor(int timeout_ms)
        //-----------------------------------------------------------------------------
        {
            Stopwatch waited = Stopwatch.StartNew();
            lock (dev_.lock_)
            {
                while (dev_.results_.Count == 0)
                {
                    int left_ms = timeout_ms - (int)waited.ElapsedMilliseconds;
                    if (left_ms <= 0)
                    {
                        return (int)TDMR_ERROR.DMR_TIMEOUT;
                    }
                    Monitor.Wait(dev_.lock_, left_ms);
                }
                Request request = dev_.results_.Dequeue();
                request.state_ = TRequestState.rsHeld;
                return request.number_;
            }
        }

        //-----------------------------------------------------------------------------
        public bool isRequestNrValid(int requestNr)
        //-----------------------------------------------------------------------------
        {
            return requestNr >= 0 && requestNr < dev_.requests_.Length;
        }

        //-----------------------------------------------------------------------------
        public Request getRequest(int requestNr)
        //-----------------------------------------------------------------------------
        {
            return dev_.requests_[requestNr];
        }

        //-----------------------------------------------------------------------------
        public int imageRequestReset(int requestCtrl, int mode)
        //-----------------------------------------------------------------------------
        {
            // Queued requests not yet filled go back to the pool; finished results stay.
            lock (dev_.lock_)
            {
                foreach (Request request in dev_.queue_)
                {
                    request.state_ = TRequestState.rsIdle;
                }
                dev_.queue_.Clear();
            }
            return (int)TDMR_ERROR.DMR_NO_ERROR;
        }

        private readonly Device dev_;
    }

    public class Statistics
    {
        //-----------------------------------------------------------------------------
        public Statistics(Device device)
        //-----------------------------------------------------------------------------
        {
            device.open();
            framesPerSecond = new Property<double>(() => device.framesInLastSecond());
            bandwidthConsumed = new Property<double>(() => device.framesInLastSecond() * (double)device.width_ * device.height_ * Image.GetPixelFormatSize(device.pixelFormat_) / 8 / 1024.0);
        }

        public Property<double> framesPerSecond { get; private set; }
        /// <summary>
        /// KB/s.
        /// </summary>
        public Property<double> bandwidthConsumed { get; private set; }
    }

    public class Request
    {
        //-----------------------------------------------------------------------------
        internal Request(Device device, int number)
        //-----------------------------------------------------------------------------
        {
            dev_ = device;
            number_ = number;
            requestResult = new Property<string>("Idle");
        }

        public bool isOK { get { return requestResult.read() == "OK"; } }
        public Property<string> requestResult { get; private set; }

        /// <summary>
        /// The request's own buffer, without a copy.
        /// </summary>
        public RequestBitmapData bitmapData { get { return new RequestBitmapData(this); } }

        //-----------------------------------------------------------------------------
        public void unlock()
        //-----------------------------------------------------------------------------
        {
            lock (dev_.lock_)
            {
                if (state_ == TRequestState.rsHeld)
                {
                    state_ = TRequestState.rsIdle;
                }
            }
        }

        internal readonly int number_;
        internal Bitmap buffer_ = null;
        internal TRequestState state_ = TRequestState.rsIdle;
        internal readonly Device dev_;
    }

    public class RequestBitmapData : IDisposable
    {
        //-----------------------------------------------------------------------------
        internal RequestBitmapData(Request request)
        //-----------------------------------------------------------------------------
        {
            request_ = request;
            bitmap = request.buffer_;
        }

        public Bitmap bitmap { get; private set; }

        //-----------------------------------------------------------------------------
        public void Dispose()
        //-----------------------------------------------------------------------------
        {
            lock (request_.dev_.lock_)
            {
                if (request_.buffer_ == bitmap)
                {
                    request_.buffer_ = null;
                }
            }
            bitmap.Dispose();
        }

        private readonly Request request_;
    }
}
