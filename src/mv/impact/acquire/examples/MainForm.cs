/*
 * Lets the user pick a capture device and shows its live images as bitmaps in a picture box, with
 * an optional drawn overlay and an optional in-place edit of the bitmap pixels. MainForm_Load
 * lists the devices. Picking one configures it and builds the Statistics and FunctionInterface
 * objects, and only then is the Start button enabled. Start launches a capture thread that queues
 * requests and waits for results. It passes at most one good result at a time through
 * requestToDisplayNext_ and an AutoResetEvent to an update thread, which marshals it onto the UI
 * thread with Invoke. A one-second timer rebuilds the rate text, and internalLock_ guards the
 * counters, messages and hand-over slot that these threads share.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Timer = System.Timers.Timer;
using ElapsedEventArgs = System.Timers.ElapsedEventArgs;

namespace mv.impact.acquire.examples
{
    public partial class MainForm : Form
    {
        //-----------------------------------------------------------------------------
        public MainForm()
        //-----------------------------------------------------------------------------
        {
            // Form-level double buffering, set before the child controls are created.
            this.DoubleBuffered = true;

            InitializeComponent();
            // System.Timers.Timer raises Elapsed on a thread-pool thread, not the UI thread, so
            // the handler only updates lock-guarded fields and never touches controls; it starts
            // disabled and is switched by the Start/Stop button.
            overlayTextRefreshUpdateTimer_ = new Timer();
            overlayTextRefreshUpdateTimer_.Interval = 1000;
            overlayTextRefreshUpdateTimer_.Elapsed += OnOverlayTextRefreshUpdate;
        }

        //-----------------------------------------------------------------------------
        void OnOverlayTextRefreshUpdate(object source, ElapsedEventArgs e)
        //-----------------------------------------------------------------------------
        {
            // Builds the text that pictureBoxImage_Paint draws; both take internalLock_, so a
            // paint never sees the counters or message half updated.
            lock (internalLock_)
            {
                // Updates the smoothed percentage and zeroes the per-interval counters; the nested
                // lock inside is re-entrant on the same thread, so it does not deadlock.
                UpdatePercentageOfImagesSentToDisplay();
                double framesPerSecond = statistics_.framesPerSecond.read();
                // Display rate is capture rate scaled by the smoothed share of captured images
                // that reached the display: 30 Hz at 50 % gives 15.00 Hz; the buffer count is the
                // number queued before acquisition started.
                currentBandwidthMsg_ = string.Format("Capture rate: {0:0.00} Hz ({1:0.00} MB/s), display rate: {2:0.00} Hz, using {3} buffers", framesPerSecond, statistics_.bandwidthConsumed.read() / 1024, framesPerSecond * percentageOfImagesSentToTheDisplay_ / 100.0, requestsInitiallyQueued_);
            }
        }

        //-----------------------------------------------------------------------------
        private void ModifyBitmapBuffer(Bitmap bmp)
        //-----------------------------------------------------------------------------
        {
            // Only the 24- and 32-bit formats need a wider step; any other format keeps 1 here and
            // is left untouched by the second switch.
            int bytesPerPixel = 1;
            switch (bmp.PixelFormat)
            {
            case System.Drawing.Imaging.PixelFormat.Format8bppIndexed:
                bytesPerPixel = 1;
                break;
            case System.Drawing.Imaging.PixelFormat.Format24bppRgb:
                bytesPerPixel = 3;
                break;
            case System.Drawing.Imaging.PixelFormat.Format32bppRgb:
            case System.Drawing.Imaging.PixelFormat.Format32bppArgb:
            case System.Drawing.Imaging.PixelFormat.Format32bppPArgb:
                bytesPerPixel = 4;
                break;
            default:
                break;
            }

            // locking the complete image
            System.Drawing.Imaging.BitmapData bmpData = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), System.Drawing.Imaging.ImageLockMode.ReadWrite, bmp.PixelFormat);
            // Rows are addressed by y * stride because a row may be padded beyond Width *
            // bytesPerPixel bytes.
            IntPtr scan0 = bmpData.Scan0;
            int stride = bmpData.Stride;
            // Only the central half in each direction is rewritten: for 640x480, x runs 160..479
            // and y 120..359, the upper bounds being exclusive.
            int x1 = bmp.Width / 4;
            int y1 = bmp.Height / 4;
            int x2 = 3 * bmp.Width / 4;
            int y2 = 3 * bmp.Height / 4;
            // Base value read from byte 2 of the first row before any write; each row of the
            // region gets val + y, wrapped by the byte cast, e.g. val 10 and y 300 give 310 mod
            // 256 = 54, which draws horizontal bands that change from row to row.
            byte val = Marshal.ReadByte(scan0, 2);
            // Pointer access requires the project to be built with unsafe code allowed.
            unsafe
            {
                switch (bmp.PixelFormat)
                {
                case System.Drawing.Imaging.PixelFormat.Format8bppIndexed:
                    for (int y = y1; y < y2; y++)
                    {
                        // With one byte per pixel, p[x] is pixel x of row y; for an indexed format
                        // the written value is a palette index, not a colour.
                        byte* p = (byte*)scan0.ToPointer() + y * stride;
                        for (int x = x1; x < x2; x++)
                        {
                            p[x] = (byte)(val + y);
                        }
                    }
                    break;
                case System.Drawing.Imaging.PixelFormat.Format24bppRgb:
                case System.Drawing.Imaging.PixelFormat.Format32bppRgb:
                case System.Drawing.Imaging.PixelFormat.Format32bppArgb:
                case System.Drawing.Imaging.PixelFormat.Format32bppPArgb:
                    for (int y = y1; y < y2; y++)
                    {
                        // Points at the region's first pixel in row y; stepping by bytesPerPixel
                        // makes 32-bit formats skip their fourth byte, which is never written.
                        byte* c = (byte*)scan0.ToPointer() + y * stride + x1 * bytesPerPixel;
                        for (int x = x1; x < x2; x++)
                        {
                            *(c + 0) = (byte)(val + y);
                            *(c + 1) = (byte)(val + y);
                            *(c + 2) = (byte)(val + y);
                            c += bytesPerPixel;
                        }
                    }
                    break;
                default:
                    break;
                }
            }
            // Pairs with LockBits to write the changes back; UpdateImage assigns the bitmap to the
            // picture box only after this returns.
            bmp.UnlockBits(bmpData);
        }

        //-----------------------------------------------------------------------------
        private void comboBoxDeviceSelection_SelectedIndexChanged(object sender, EventArgs e)
        //-----------------------------------------------------------------------------
        {
            // Runs once, because the combo box is disabled afterwards, so dev_, statistics_ and
            // functionInterface_ are set before Start can be clicked.
            try
            {
                dev_ = DeviceManager.getDevice(comboBoxDeviceSelection.SelectedIndex);
                // Devices without a valid interface layout keep their settings; the capture thread
                // later reads acquisitionStartStopBehaviour to decide whether to call
                // acquisitionStart and acquisitionStop itself.
                if (dev_.interfaceLayout.isValid)
                {
                    // This application will only work with GenICam enabled devices so if there is an option to switch between 'legacy' and 'GenICam' mode, switch over now
                    if (dev_.interfaceLayout.listOfValidValues.Contains(TDeviceInterfaceLayout.dilGenICam))
                    {
                        dev_.interfaceLayout.write(TDeviceInterfaceLayout.dilGenICam);
                        // make sure the device gets opened in asynchronuous mode
                        dev_.acquisitionStartStopBehaviour.write(TAcquisitionStartStopBehaviour.assbUser);
                    }
                }
                // Both are built from dev_ after any layout change; the timer reads statistics_
                // and the capture thread uses functionInterface_, so neither may run before this
                // handler.
                statistics_ = new Statistics(dev_);
                functionInterface_ = new FunctionInterface(dev_);
            }
            catch (ImpactAcquireException ex)
            {
                // Any driver exception during setup shows its error text and ends the process with
                // exit code 42.
                MessageBox.Show(ex.errorCodeAsString);
                Environment.Exit(42);
            }
            comboBoxDeviceSelection.Enabled = false;
            buttonStartStop.Enabled = true;
        }

        //-----------------------------------------------------------------------------
        void CleanupPreviousRequest()
        //-----------------------------------------------------------------------------
        {
            // UpdateImage sets this pair together, so non-null bitmap data means a request is
            // still locked for display; the bitmap data is disposed before the request goes back
            // to the driver.
            if (bitmapDataCurrentlyDisplayed_ != null)
            {
                // Bitmaps don't own the underlying memory they use! As we may want to continue
                // with this buffers we have to wait until we are done with the bitmap created from
                // this request...
                bitmapDataCurrentlyDisplayed_.Dispose();
                requestCurrentlyDisplayed_.unlock();
            }
        }

        //-----------------------------------------------------------------------------
        Request GetRequestToDisplayNext()
        //-----------------------------------------------------------------------------
        {
            // Taking and clearing the slot under the lock means each handed-over request is
            // removed by one caller, and the capture thread then sees the slot free for the next
            // good image.
            Request requestToDisplayNext = null;
            lock (internalLock_)
            {
                requestToDisplayNext = requestToDisplayNext_;
                requestToDisplayNext_ = null;
            }
            return requestToDisplayNext;
        }

        //-----------------------------------------------------------------------------
        void UnlockRequest(Request request)
        //-----------------------------------------------------------------------------
        {
            // If the Request was not handed over to the display thread we have to unlock it here...
            if (request != null)
            {
                request.unlock();
            }
        }

        //-----------------------------------------------------------------------------
        void UpdateImage(Request request)
        //-----------------------------------------------------------------------------
        {
            // A null request, from an empty slot, leaves the current image on screen.
            if (request != null)
            {
                // The measured span covers the optional pixel edit, the image swap and the release
                // of the previous request; the overlay shows it.
                imageProcessingTimer_.Reset();
                imageProcessingTimer_.Start();
                RequestBitmapData requestBitmapData = request.bitmapData;
                if (cbModifyBitmapBuffer.Checked)
                {
                    ModifyBitmapBuffer(requestBitmapData.bitmap);
                }
                // The new bitmap is assigned before the previous request is released, so the
                // picture box never holds a bitmap whose buffer has already gone back to the
                // driver.
                pictureBoxImage.Image = requestBitmapData.bitmap;
                CleanupPreviousRequest();
                // Kept locked until the next image arrives or the form closes, when
                // CleanupPreviousRequest releases it.
                requestCurrentlyDisplayed_ = request;
                bitmapDataCurrentlyDisplayed_ = requestBitmapData;
                imageProcessingTimer_.Stop();
            }
        }

        //-----------------------------------------------------------------------------
        void UpdatePercentageOfImagesSentToDisplay()
        //-----------------------------------------------------------------------------
        {
            lock (internalLock_)
            {
                // 15 sent of 30 captured gives 50; an interval with nothing captured counts as 100
                // so an idle second does not pull the average down.
                double percentageOfImagesSentToTheDisplayForLastUpdateInterval = requestsSuccessfullyCaptured_ == 0 ? 100.0 : 100.0 * requestsSentToDisplay_ / requestsSuccessfullyCaptured_;
                requestsSentToDisplay_ = 0;
                requestsSuccessfullyCaptured_ = 0;
                // Exponential smoothing with weight 0.1: a previous 100 and a new 50 give 95.
                percentageOfImagesSentToTheDisplay_ = 0.9 * percentageOfImagesSentToTheDisplay_ + 0.1 * percentageOfImagesSentToTheDisplayForLastUpdateInterval;
            }
        }

        //-----------------------------------------------------------------------------
        private void pictureBoxImage_Paint(object sender, PaintEventArgs e)
        //-----------------------------------------------------------------------------
        {
            // Coordinates come from the control size, not the image size, so with Zoom mode the
            // shapes stay in place while the image scales under them.
            if (cbDrawCustomOverlay.Checked)
            {
                // Keeps the timer and capture thread from replacing the message strings while they
                // are drawn.
                lock (internalLock_)
                {
                    // Text begins a quarter across and 50 px down; each further line sits 25 px
                    // lower and is skipped when its text is empty.
                    int startX = pictureBoxImage.Width / 4;
                    int startY = 50;
                    Graphics gfx = e.Graphics;
                    if (pictureBoxImage.Image != null)
                    {
                        // Shows the duration of the last UpdateImage run, since the stopwatch is
                        // stopped at its end.
                        gfx.DrawString(string.Format("Bitmap ({0}x{1}@{2}) processing time: {3} ms ({4})", pictureBoxImage.Image.Width, pictureBoxImage.Image.Height, pictureBoxImage.Image.PixelFormat, imageProcessingTimer_.ElapsedMilliseconds, imageProcessingTimer_.Elapsed), font_, Brushes.Red, startX, startY);
                    }
                    if (currentBandwidthMsg_.Length > 0)
                    {
                        startY += 25;
                        gfx.DrawString(currentBandwidthMsg_, font_, Brushes.Red, startX, startY);
                    }
                    if (lastErrorMsg_.Length > 0)
                    {
                        startY += 25;
                        gfx.DrawString(lastErrorMsg_, font_, Brushes.Red, startX, startY);
                    }
                    // The rectangle covers the middle half of the control: at 640x480 it starts at
                    // (160,120) and measures 320x240.
                    int xOffset = pictureBoxImage.Size.Width / 4;
                    int yOffset = pictureBoxImage.Size.Height / 4;
                    int width = pictureBoxImage.Size.Width / 2;
                    int height = pictureBoxImage.Size.Height / 2;
                    Rectangle r = new Rectangle(xOffset, yOffset, width, height);
                    gfx.DrawRectangle(pen_, r);
                    int centerX = xOffset + width / 2;
                    // The three lines form a triangle with its apex at top centre.
                    int bottomY = yOffset + height;
                    int rightX = xOffset + width;
                    gfx.DrawLine(pen_, centerX, yOffset, xOffset, bottomY);
                    gfx.DrawLine(pen_, centerX, yOffset, rightX, bottomY);
                    gfx.DrawLine(pen_, xOffset, bottomY, rightX, bottomY);
                    int xCenter = pictureBoxImage.Size.Width / 2;
                    int yCenter = pictureBoxImage.Size.Height / 2;
                    // A quarter of the smaller dimension: 640x480 gives centre (320,240) and
                    // radius 120, so the circle fits inside the rectangle's height.
                    int radius = Math.Min(xCenter, yCenter) / 2;
                    // draw an ellipse on the image area
                    gfx.DrawEllipse(pen_, xCenter - radius, yCenter - radius, 2 * radius, 2 * radius);
                }
            }
        }

        //-----------------------------------------------------------------------------
        private void MainForm_Load(object sender, EventArgs e)
        //-----------------------------------------------------------------------------
        {
            // The label starts with the device index, which equals the list position that the
            // selection handler passes to DeviceManager.getDevice.
            int devCnt = DeviceManager.deviceCount;
            for (int i = 0; i < devCnt; i++)
            {
                comboBoxDeviceSelection.Items.Add("[" + i + "] - " + DeviceManager.getDevice(i).serial.readS());
            }
        }

        //-----------------------------------------------------------------------------
        private void buttonStartStop_Click(object sender, EventArgs e)
        //-----------------------------------------------------------------------------
        {
            // threadsTerminated_ starts true, so the first click shows "Stop Live" and clears the
            // flag; the next click sets it again, which ends both thread loops.
            buttonStartStop.Text = (threadsTerminated_ == true) ? "Stop Live" : "Start Live";
            threadsTerminated_ = !threadsTerminated_;
            // The rate text is refreshed only while live.
            overlayTextRefreshUpdateTimer_.Enabled = !threadsTerminated_;
            // Capture thread: fills the request queue, starts acquisition if needed, then loops
            // waiting up to 500 ms per result and queuing one new request for each result taken.
            Thread captureThread = new Thread(() =>
            {
                TDMR_ERROR result = TDMR_ERROR.DMR_NO_ERROR;
                requestsInitiallyQueued_ = 0;
                // Queues requests until imageRequestSingle returns anything other than
                // DMR_NO_ERROR; the count is shown in the overlay text.
                while ((result = (TDMR_ERROR)functionInterface_.imageRequestSingle()) == TDMR_ERROR.DMR_NO_ERROR)
                {
                    requestsInitiallyQueued_++;
                }
                // Explicit start only applies when the selection handler switched the device to
                // user-controlled start and stop.
                if (dev_.acquisitionStartStopBehaviour.read() == TAcquisitionStartStopBehaviour.assbUser)
                {
                    result = (TDMR_ERROR)functionInterface_.acquisitionStart();
                    if (result != TDMR_ERROR.DMR_NO_ERROR)
                    {
                        lock (internalLock_)
                        {
                            lastErrorMsg_ = string.Format("'FunctionInterface.acquisitionStart' returned with an unexpected result: {0}( {1})", result, ImpactAcquireException.getErrorCodeAsString(result));
                        }
                    }
                }

                // Fresh counters, so the first timer tick measures only this session.
                requestsSuccessfullyCaptured_ = 0;
                requestsSentToDisplay_ = 0;
                Request request = null;
                int timeout_ms = 500;
                int requestNr = -1;
                while (!threadsTerminated_)
                {
                    requestNr = functionInterface_.imageRequestWaitFor(timeout_ms);
                    // A timeout or failure gives a number that is not a valid request, so request
                    // stays null and the else branch records the message.
                    request = functionInterface_.isRequestNrValid(requestNr) ? functionInterface_.getRequest(requestNr) : null;

                    lock (internalLock_)
                    {
                        if (request != null)
                        {
                            if (request.isOK)
                            {
                                requestsSuccessfullyCaptured_++;
                                //in this simple example we only hand over completely captured requests to the display thread. Others we simply put back to the driver to re-use them later.
                                if (requestToDisplayNext_ == null)
                                {
                                    // The slot holds one request; if the display has not taken the
                                    // previous one yet, the else branch unlocks this good image at
                                    // once, so capture never waits on the UI.
                                    requestToDisplayNext_ = request;
                                    request = null;
                                    // An AutoResetEvent releases one wait per Set, matching the
                                    // single slot.
                                    newImageAvailableEvent_.Set();
                                    requestsSentToDisplay_++;
                                }
                                else
                                {
                                    UnlockRequest(request);
                                }
                                // A good image clears any earlier error from the overlay.
                                lastErrorMsg_ = string.Empty;
                            }
                            else
                            {
                                UnlockRequest(request);
                                lastErrorMsg_ = "Error: " + request.requestResult.readS();
                            }
                            // Queues a replacement for the result just taken, whether or not it
                            // was good. The result is already unlocked or handed over, so it is
                            // cleared for the UnlockRequest after the loop.
                            functionInterface_.imageRequestSingle();
                            request = null;
                        }
                        else
                        {
                            // If we ever get a timeout, something is going wrong and the frame rate chosen is maybe too high or the timeout too small??
                            lastErrorMsg_ = string.Format("imageRequestWaitFor failed ({0}, {1}), timeout value ({2}) too small?", requestNr, ImpactAcquireException.getErrorCodeAsString(requestNr), timeout_ms);
                        }
                    }
                }

                // Mirrors the explicit start before the loop.
                if (dev_.acquisitionStartStopBehaviour.read() == TAcquisitionStartStopBehaviour.assbUser)
                {
                    result = (TDMR_ERROR)functionInterface_.acquisitionStop();
                    if (result != TDMR_ERROR.DMR_NO_ERROR)
                    {
                        lock (internalLock_)
                        {
                            lastErrorMsg_ = string.Format("'FunctionInterface.acquisitionStop' returned with an unexpected result: {0}( {1})", result, ImpactAcquireException.getErrorCodeAsString(result));
                        }
                    }
                }

                // Each result was unlocked or handed over in the loop, so request is null here.
                UnlockRequest(request);
                // Resets the request queue before the remaining results are collected and unlocked
                // below.
                functionInterface_.imageRequestReset(0, 0);

                // Free buffers and unlock them to advance to WaitingForRequest state again
                while ((requestNr = functionInterface_.imageRequestWaitFor(0)) >= 0)
                {
                    // imageRequestWaitFor(0) does not wait; the drain ends at the first negative
                    // number.
                    UnlockRequest(functionInterface_.getRequest(requestNr));
                }
            });
            // Waits in 100 ms steps so it rechecks threadsTerminated_ regularly; Invoke blocks
            // until UpdateImage has run on the UI thread.
            updateThread_ = new Thread(() =>
            {
                while (!threadsTerminated_)
                {
                    if (newImageAvailableEvent_.WaitOne(TimeSpan.FromMilliseconds(100)))
                    {
                        // Exceptions from Invoke, such as while the form is closing, are ignored
                        // so the loop can end on the flag.
                        try
                        {
                            Request pRequest = GetRequestToDisplayNext();
                            this.Invoke((MethodInvoker)(() =>
                            {
                                UpdateImage(pRequest);
                            }));
                        }
                        catch (Exception)
                        {
                            // ignore, see https://docs.microsoft.com/en-us/previous-versions/dotnet/articles/ms173179(v=vs.80) for details
                        }
                    }
                }
            });
            // On a stop click the two new threads are never started; the running ones see the flag
            // and finish.
            if (!threadsTerminated_)
            {
                updateThread_.Start();
                captureThread.Start();
            }
        }

        //-----------------------------------------------------------------------------
        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        //-----------------------------------------------------------------------------
        {
            // Stops the timer and signals both loops to end, then releases the displayed request.
            overlayTextRefreshUpdateTimer_.Enabled = false;
            threadsTerminated_ = true;
            CleanupPreviousRequest();
        }

        //-----------------------------------------------------------------------------
        private Device dev_ = null;
        /// <summary>
        /// Set once by the selection handler; used by the capture thread.
        /// </summary>
        private FunctionInterface functionInterface_ = null;
        private Statistics statistics_ = null;
        /// <summary>
        /// The request shown on screen and its bitmap data, set only on the UI thread by
        /// UpdateImage and released together.
        /// </summary>
        private Request requestCurrentlyDisplayed_ = null;
        private RequestBitmapData bitmapDataCurrentlyDisplayed_ = null;
        /// <summary>
        /// Stopped at the end of each UpdateImage call, so it holds the last processing time read
        /// by Paint.
        /// </summary>
        private readonly Stopwatch imageProcessingTimer_ = new Stopwatch();
        private static readonly Font font_ = new Font("Arial", 10);
        private static readonly Pen pen_ = new Pen(System.Drawing.Color.Blue, 10);
        /// <summary>
        /// Smoothed percentage of captured images that reached the display, starting at 100.
        /// </summary>
        private double percentageOfImagesSentToTheDisplay_ = 100.0;
        private string currentBandwidthMsg_ = string.Empty;
        private string lastErrorMsg_ = string.Empty;
        private readonly object internalLock_ = new object();
        /// <summary>
        /// Number queued before acquisition started, shown as the buffer count.
        /// </summary>
        private int requestsInitiallyQueued_ = 0;
        private int requestsSuccessfullyCaptured_ = 0;
        private int requestsSentToDisplay_ = 0;
        /// <summary>
        /// Single-slot hand-over from the capture thread to the update thread, guarded by
        /// internalLock_; null means free.
        /// </summary>
        private Request requestToDisplayNext_ = null;
        /// <summary>
        /// true while idle; both thread loops run only while it is false.
        /// </summary>
        private bool threadsTerminated_ = true;
        /// <summary>
        /// Set once per hand-over and waited on by the update thread.
        /// </summary>
        private readonly AutoResetEvent newImageAvailableEvent_ = new AutoResetEvent(false);
        private readonly Timer overlayTextRefreshUpdateTimer_;
        private Thread updateThread_ = null;
    }
}
