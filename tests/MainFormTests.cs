/*
 * Drives the example program's window end to end against the simulated cameras. The static
 * constructor fills ACQUIRE_STUB_DEVICES before DeviceManager builds its static device list, so
 * every test sees the nine devices named in Devices. Those devices are shared by the whole
 * process, so a test that acquires picks a device that no other test selects. Each test instance
 * runs Main on a new STA thread, waits for the visible MainForm and closes it again in Dispose. Ui
 * marshals control access onto the form's thread with Invoke, and WaitFor polls a condition every
 * 20 ms for up to 5 s.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using mv.impact.acquire;
using mv.impact.acquire.examples;
using Xunit;

namespace DotNetWinFormsBitmapUsage.Tests
{
    /// <summary>
    /// Runs the program's Main on a thread of its own and drives its window, one simulated device
    /// a test.
    /// </summary>
    public class MainFormTests : IDisposable
    {
        /// <summary>
        /// Entries read SERIAL:WIDTHxHEIGHT:PIXELFORMAT:FPS. SLOW gives one frame a second, so any
        /// shorter wait times out. BAD uses Format16bppRgb565, which Device.open rejects with
        /// DMR_PIXEL_FORMAT_NOT_SUPPORTED. The list order fixes the indexes the tests select.
        /// </summary>
        const string Devices = "SEL:64x48:Format8bppIndexed:50;LIVE:64x48:Format24bppRgb:50;SLOW:64x48:Format8bppIndexed:1;MOD8:64x48:Format8bppIndexed:50;MOD24:64x48:Format24bppRgb:50;MOD32:64x48:Format32bppRgb:50;OVL:64x48:Format8bppIndexed:50;CLOSE:64x48:Format24bppRgb:50;BAD:64x48:Format16bppRgb565:50";

        //-----------------------------------------------------------------------------
        static MainFormTests()
        //-----------------------------------------------------------------------------
        {
            // This has to happen before DeviceManager is first used, because its device list is
            // read once from the variable by a static initializer and later changes have no
            // effect.
            Environment.SetEnvironmentVariable("ACQUIRE_STUB_DEVICES", Devices);
        }

        //-----------------------------------------------------------------------------
        public MainFormTests()
        //-----------------------------------------------------------------------------
        {
            // Main is found by reflection as a static non-public method of the program class and
            // is invoked without arguments.
            MethodInfo main = typeof(MainForm).Assembly.GetType("mv.impact.acquire.examples.DotNetWinFormsBitmapUsage").GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic);
            program_ = new Thread(() => main.Invoke(null, null));
            // Windows Forms expects its UI thread to run in a single-threaded apartment.
            program_.SetApartmentState(ApartmentState.STA);
            program_.Start();
            // Application.OpenForms is polled from the test thread for up to 5 s, and the test
            // fails if no MainForm becomes visible in that time.
            Assert.True(WaitFor(() => Application.OpenForms.OfType<MainForm>().Any(f => f.Visible)));
            form_ = Application.OpenForms.OfType<MainForm>().First();
        }

        //-----------------------------------------------------------------------------
        public void Dispose()
        //-----------------------------------------------------------------------------
        {
            // The closing test has already ended the program, so a second Close through Invoke on
            // that form is skipped. The Join result is not checked here.
            if (program_.IsAlive)
            {
                form_.Invoke((Action)form_.Close);
                program_.Join(5000);
            }
        }

        [Fact]
        public void StartShowsTheControlsInTheirFirstState()
        {
            Assert.Equal("DotNetWinFormsBitmapUsage", Ui(() => form_.Text));
            Assert.NotNull(form_.Icon);
            Assert.Equal("Select Device", Find("groupBox3").Text);
            Assert.Equal("Controls", Find("groupBox1").Text);
            // Until a device is chosen, the button is disabled and reads "Start". After a stop it
            // reads "Start Live" instead.
            Assert.False(Ui(() => Find("buttonStartStop").Enabled));
            Assert.Equal("Start", Find("buttonStartStop").Text);
            Assert.Equal("Draw Custom Overlay", Find("cbDrawCustomOverlay").Text);
            Assert.Equal("Modify Bitmap Buffer", Find("cbModifyBitmapBuffer").Text);
            Assert.Null(Ui(() => ((PictureBox)Find("pictureBoxImage")).Image));
        }

        [Fact]
        public void LoadListsEveryDeviceInIndexOrder()
        {
            // For example "[0] - SEL" and "[8] - BAD": the index, then the serial, in the order of
            // the variable.
            string[] expected = Devices.Split(';').Select((entry, i) => "[" + i + "] - " + entry.Split(':')[0]).ToArray();
            Assert.Equal(expected, Ui(() => ((ComboBox)Find("comboBoxDeviceSelection")).Items.Cast<string>().ToArray()));
        }

        [Fact]
        public void SelectingADeviceSwitchesItToGenICamAndUserStartStop()
        {
            Select(0);
            // The test reads the same static Device object that the program uses, so it can check
            // the values the program wrote into its properties.
            Device device = DeviceManager.getDevice(0);
            Assert.Equal(TDeviceInterfaceLayout.dilGenICam, device.interfaceLayout.read());
            Assert.Equal(TAcquisitionStartStopBehaviour.assbUser, device.acquisitionStartStopBehaviour.read());
            // Once a device is chosen, the selection is locked and Start becomes available.
            Assert.False(Ui(() => Find("comboBoxDeviceSelection").Enabled));
            Assert.True(Ui(() => Find("buttonStartStop").Enabled));
        }

        [Fact]
        public void LiveShowsFrameAfterFrameAndStartsAgainAfterStop()
        {
            Select(1);
            Click();
            Assert.Equal("Stop Live", Find("buttonStartStop").Text);
            AssertNewFrames();
            Click();
            Assert.Equal("Start Live", Find("buttonStartStop").Text);
            // Both threads end within one 500 ms wait.
            Thread.Sleep(1000);
            // The second start uses the same device. In the stub, Device.open returns at once when
            // the device is already open, so frames must come from the requests that exist
            // already.
            Click();
            AssertNewFrames();
        }

        [Fact]
        public void AFrameLaterThanTheTimeoutLeavesTheErrorMessage()
        {
            Select(2);
            Click();
            // At 1 fps, produceFrames first delivers about 1000 ms after the device's clock
            // starts, so a 500 ms wait ends in DMR_TIMEOUT. That is -1, and getErrorCodeAsString
            // names it as in the message. The private field is read off the UI thread.
            Assert.True(WaitFor(() => (string)Field("lastErrorMsg_") == "imageRequestWaitFor failed (-1, DMR_TIMEOUT), timeout value (500) too small?"));
        }

        /// <summary>
        /// Indexes 3, 4 and 5 are MOD8, MOD24 and MOD32, one for each pixel format that Device.open
        /// accepts.
        /// </summary>
        [Theory]
        [InlineData(3)]
        [InlineData(4)]
        [InlineData(5)]
        public void ModifyBitmapBufferWritesAGreyRampIntoTheCentre(int deviceIndex)
        {
            Select(deviceIndex);
            // The box is checked before Start, so the first frames shown are already modified.
            Ui(() => ((CheckBox)Find("cbModifyBitmapBuffer")).Checked = true);
            Click();
            // Rows 12 to 35 and columns 16 to 47 of a 64x48 frame; each row is one grey, one more
            // than the row above.
            Assert.True(WaitFor(() => Ui(() =>
            {
                Bitmap bmp = (Bitmap)((PictureBox)Find("pictureBoxImage")).Image;
                // The image stays null until the first frame is shown, and returning false keeps
                // WaitFor polling.
                if (bmp == null)
                {
                    return false;
                }
                Color first = bmp.GetPixel(16, 12);
                // Rows 12 to 35 span 23 steps, so the bottom row is the top grey plus 23. The byte
                // cast wraps, so a top grey of 250 expects 17. Column 15 lies outside the area and
                // must differ.
                return first.R == first.G && first.G == first.B && bmp.GetPixel(47, 12) == first && bmp.GetPixel(47, 35).R == (byte)(first.R + 23) && bmp.GetPixel(15, 12) != first;
            })));
        }

        [Fact]
        public void OverlayShowsTheStatisticsAndTheShapes()
        {
            Select(6);
            Ui(() => ((CheckBox)Find("cbDrawCustomOverlay")).Checked = true);
            Click();
            // Polls until the statistics message has been written at least once.
            Assert.True(WaitFor(() => ((string)Field("currentBandwidthMsg_")).Length > 0));
            // Device OVL runs at 50 fps, and the rate must lie between 30 and 69.99 Hz. The stub
            // reports 50 frames of 64x48 one-byte pixels as 150 KB/s, which is about 0.15 MB/s. "4
            // buffers" matches the four requests the stub gives each device.
            Assert.Matches(@"^Capture rate: [3-6]\d\.\d\d Hz \(0\.1\d MB/s\), display rate: \d+\.\d\d Hz, using 4 buffers$", (string)Field("currentBandwidthMsg_"));
            PictureBox pictureBox = (PictureBox)Find("pictureBoxImage");
            Bitmap shown = Ui(() =>
            {
                // DrawToBitmap copies the control as it is shown, overlay included. It runs on the
                // UI thread, and the result is then inspected from the test thread.
                Bitmap bmp = new Bitmap(pictureBox.Width, pictureBox.Height);
                pictureBox.DrawToBitmap(bmp, new Rectangle(0, 0, bmp.Width, bmp.Height));
                return bmp;
            });
            // The two text lines in red, and the blue rectangle's left edge.
            Func<int, int, bool> redRow = (top, bottom) => Enumerable.Range(top, bottom - top).Any(y => Enumerable.Range(pictureBox.Width / 4, 200).Any(x => shown.GetPixel(x, y).R > 150 && shown.GetPixel(x, y).G < 100));
            Assert.True(redRow(50, 70));
            Assert.True(redRow(75, 95));
            // The exact colour must be pure blue, so any blending or scaling at that point fails
            // the test.
            Assert.Equal(Color.Blue.ToArgb(), shown.GetPixel(pictureBox.Width / 4, pictureBox.Height / 2).ToArgb());
        }

        [Fact]
        public void ClosingDuringLiveEndsTheProgramAndItsThreads()
        {
            Select(7);
            Click();
            AssertNewFrames();
            form_.Invoke((Action)form_.Close);
            Assert.True(program_.Join(5000));
            // updateThread_ is read by reflection once the program has ended, and it must finish
            // within its own 5 s.
            Assert.True(((Thread)Field("updateThread_")).Join(5000));
        }

        //-----------------------------------------------------------------------------
        void AssertNewFrames()
        //-----------------------------------------------------------------------------
        {
            // The images are compared as references. The first wait needs some image other than
            // the one shown before, and the second needs yet another, so at least two new frames
            // must arrive.
            Func<Image> shown = () => Ui(() => ((PictureBox)Find("pictureBoxImage")).Image);
            Image before = shown();
            Assert.True(WaitFor(() => shown() != null && shown() != before));
            Image first = shown();
            Assert.True(WaitFor(() => shown() != first));
        }

        //-----------------------------------------------------------------------------
        void Select(int deviceIndex)
        //-----------------------------------------------------------------------------
        {
            Ui(() => ((ComboBox)Find("comboBoxDeviceSelection")).SelectedIndex = deviceIndex);
        }

        //-----------------------------------------------------------------------------
        void Click()
        //-----------------------------------------------------------------------------
        {
            // PerformClick returns nothing, so the lambda returns 0 to fit Ui<T>.
            Ui(() => { ((Button)Find("buttonStartStop")).PerformClick(); return 0; });
        }

        //-----------------------------------------------------------------------------
        Control Find(string name)
        //-----------------------------------------------------------------------------
        {
            // The search includes nested controls. A name that matches nothing makes the [0] index
            // throw.
            return form_.Controls.Find(name, true)[0];
        }

        //-----------------------------------------------------------------------------
        object Field(string name)
        //-----------------------------------------------------------------------------
        {
            // Reads a private instance field by reflection on the calling thread, without going
            // through Invoke.
            return typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form_);
        }

        //-----------------------------------------------------------------------------
        T Ui<T>(Func<T> action)
        //-----------------------------------------------------------------------------
        {
            // Invoke runs the delegate on the form's thread, blocks until it has finished and
            // hands back its result as object.
            return (T)form_.Invoke(action);
        }

        //-----------------------------------------------------------------------------
        static bool WaitFor(Func<bool> condition)
        //-----------------------------------------------------------------------------
        {
            // A condition that is already true returns at once. Otherwise it is checked every 20
            // ms on the calling thread, and WaitFor gives false once more than 5000 ms have
            // passed.
            Stopwatch waited = Stopwatch.StartNew();
            while (!condition())
            {
                if (waited.ElapsedMilliseconds > 5000)
                {
                    return false;
                }
                Thread.Sleep(20);
            }
            return true;
        }

        /// <summary>
        /// The thread that runs Main. Dispose and the closing test join it.
        /// </summary>
        private readonly Thread program_;
        private readonly MainForm form_;
    }
}
