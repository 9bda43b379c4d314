/*
 * Drives the WinForms shell end to end on the test's own thread: tests set GlobalData.Settings,
 * create MainForm through Program, then act by clicking buttons, invoking the private device
 * callback by reflection, or calling the page bridges directly. Nothing else runs a message loop,
 * so steps that need timers, dialogs or browser work call Pump afterwards. A modal dialog is
 * answered by Answer, which must be armed before the click or close that opens it. Results are
 * read back from the page's Scripts, the open forms, CWSettings.json and the daily log file.
 */
using BELROREN.FENREREN.Book.Winform;
using BELROREN.FENREREN.Book.Winform.Cef;
using BELROREN.FENREREN.Book.Winform.Utils;
using CefSharp.WinForms;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Tests
{
    public class BookWinformTests : IDisposable
    {
        /// <summary>
        /// Per-user folder from which the app's CWSettings.json and its Logs directory are read.
        /// </summary>
        static readonly string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "BELROREN.FENREREN.Book.Winform");

        public void Dispose()
        {
            // Copied to a list first because disposing a form removes it from
            // Application.OpenForms, which would break the enumeration; xunit calls this after
            // each test so later tests start with no leftover forms.
            foreach (Form form in Application.OpenForms.Cast<Form>().ToList()) form.Dispose();
        }

        /// <summary>
        /// Depth-first flattening of the control tree, each control before its own children, so
        /// lookups reach controls nested inside panels.
        /// </summary>
        static IEnumerable<Control> All(Control control) => control.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(All(child)));
        /// <summary>
        /// Single throws if the form holds no browser or more than one.
        /// </summary>
        static ChromiumWebBrowser Browser(Form form) => All(form).OfType<ChromiumWebBrowser>().Single();
        /// <summary>
        /// Last picks the most recently opened form of that type, since earlier popups may still be
        /// open.
        /// </summary>
        static T Open<T>() where T : Form => Application.OpenForms.OfType<T>().Last();
        static void Click(Form form, string text) => All(form).OfType<Button>().Single(button => button.Text == text).PerformClick();
        /// <summary>
        /// The file name is today's local date, so a run that crosses midnight reads the new day's
        /// file.
        /// </summary>
        static string[] Log() => File.ReadAllLines(Path.Combine(Folder, "Logs", DateTime.Now.ToString("yyyy-MM-dd") + ".log"));

        static void Pump(int milliseconds)
        {
            // Runs the message loop for the given time in 10 ms steps, so timers, marshalled calls
            // and browser callbacks on this thread get handled.
            for (DateTime end = DateTime.Now.AddMilliseconds(milliseconds); DateTime.Now < end; Thread.Sleep(10)) Application.DoEvents();
        }

        /// <summary>Where the last answered dialog showed its label and buttons, and its client area.</summary>
        static (Rectangle Client, Rectangle[] Label, Rectangle[] Buttons) answered;

        /// <summary>Answers the next modal dialog: types into its text box, then clicks the button with that text.</summary>
        static void Answer(string button, string typed = null)
        {
            // A WinForms timer ticks on this thread's message loop, which a modal dialog's own
            // loop keeps running while ShowDialog or Close blocks the test.
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (sender, e) =>
            {
                // Matches any modal form with a button of the wanted text; ticks that come before
                // the dialog appears just return and try again 100 ms later.
                Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.Modal && All(form).OfType<Button>().Any(b => b.Text == button));
                if (dialog == null) return;
                // Stopped at the first match, so each call answers only one dialog.
                timer.Dispose();
                // Each control's client area is mapped to screen coordinates and back into the
                // dialog's client coordinates, so nested controls compare directly with the
                // dialog's ClientRectangle.
                Rectangle[] Bounds<T>() where T : Control => All(dialog).OfType<T>().Select(c => dialog.RectangleToClient(c.RectangleToScreen(c.ClientRectangle))).ToArray();
                answered = (dialog.ClientRectangle, Bounds<Label>(), Bounds<Button>());
                // Single requires exactly one text box whenever text is given.
                if (typed != null) All(dialog).OfType<TextBox>().Single().Text = typed;
                Click(dialog, button);
            };
            timer.Start();
        }

        static MainForm Start(PopTypeEnum popType = PopTypeEnum.居中)
        {
            // Set before CreateMainForm so the form is built under them; the 400 by 300 detail
            // size is what the popup test later asserts.
            GlobalData.Settings.IsTest = true;
            GlobalData.Settings.PopType = popType;
            GlobalData.Settings.InstallType = "PC";
            GlobalData.Settings.DetailWidth = 400;
            GlobalData.Settings.DetaiHeight = 300;
            MainForm form = Program.CreateMainForm();
            form.Show();
            Pump(300);
            return form;
        }

        /// <summary>Plays the phone box: calls the callback MainForm registers with it.</summary>
        static void Event(MainForm form, short channel, int type, int result, string text)
        {
            // The text goes into a 600-byte, zero-padded ASCII buffer; text longer than 600
            // characters would make GetBytes throw.
            IntPtr data = Marshal.AllocHGlobal(600);
            byte[] bytes = new byte[600];
            Encoding.ASCII.GetBytes(text, 0, text.Length, bytes, 0);
            Marshal.Copy(bytes, 0, data, 600);
            // Arguments are channel, 0, type, 0, result, text length, the buffer and a null
            // pointer; the buffer is freed right after the call, so the callback must not keep the
            // pointer.
            typeof(MainForm).GetMethod("ProcEvent_Callback", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { channel, 0, type, 0, result, text.Length, data, IntPtr.Zero });
            Marshal.FreeHGlobal(data);
            Pump(200);
        }

        [Fact]
        public void StartSavesInstallTypeAndOpensMainWindowOnTheSite()
        {
            // Cleared so the later non-zero check proves the main window worked out a zoom rate
            // itself.
            GlobalData.Settings.ZoomRate = 0;
            var choose = new ChooseType();
            choose.Show();
            All(choose).OfType<RadioButton>().Single(radio => radio.Text == "Pad").Checked = true;
            Click(choose, "确定");
            Assert.True(choose.IsDisposed);
            // The choice must already be in CWSettings.json by the time the chooser has closed.
            Assert.Equal("Pad", (string)JObject.Parse(File.ReadAllText(Path.Combine(Folder, "CWSettings.json")))["InstallType"]);

            MainForm form = Program.CreateMainForm();
            form.Show();
            Pump(500);

            Assert.Equal(FormBorderStyle.None, form.FormBorderStyle);
            ChromiumWebBrowser browser = Browser(form);
            Assert.Equal(GlobalData.Settings.DomainAddress, browser.Address);
            Assert.Equal("1", CefSharp.Cef.GetGlobalCookieManager().Cookies[GlobalData.Settings.DomainAddress].Single(cookie => cookie.Name == "isCsEnter").Value);
            Assert.NotEqual(0, GlobalData.Settings.ZoomRate);
            // The rate must equal 1.2 raised to the browser's zoom level, e.g. rate 1.44 matches
            // level 2; six decimal places are compared.
            Assert.Equal(GlobalData.Settings.ZoomRate, Math.Pow(1.2, browser.ZoomLevel), 6);
            Assert.Equal(GlobalData.Settings.ZoomRate, (double)JObject.Parse(File.ReadAllText(Path.Combine(Folder, "CWSettings.json")))["ZoomRate"]);
            Assert.True(RegistryHelper.IsExistApplicationKey());
        }

        [Theory]
        [InlineData(PopTypeEnum.居中)]
        [InlineData(PopTypeEnum.右下角)]
        public void TestButtonLogsTypedNumberAndPopsCallerPageAsPopTypeSays(PopTypeEnum popType)
        {
            MainForm form = Start(popType);
            // Armed before the click because the prompt blocks inside Click until the timer
            // answers it.
            Answer("OK", "13800138000");
            Click(form, "系统客户");

            // The typed number, a timestamp and '1' must reach the page as an addTrackLog call.
            Assert.Matches(@"^addTrackLog\('13800138000',1,'\d{4}-\d\d-\d\d \d\d:\d\d:\d\d','1'\)$", Browser(form).Scripts.Last());
            Form popup = popType == PopTypeEnum.居中 ? (Form)Open<CstDetailForm>() : Open<CstDetailFormSmall>();
            Assert.Equal(GlobalData.Settings.DomainAddress + "CY/CY19/CY19DetailForWpf?phone=13800138000&channelID=1&popType=" + (int)popType, Browser(popup).Address);
            Assert.Equal(new Size(400, 300), popup.Size);
            Rectangle area = Screen.PrimaryScreen.WorkingArea;
            // 居中 must put the popup's centre within 1 px of half the working area's width; 右下角
            // must align its bottom-right corner with the working area's.
            if (popType == PopTypeEnum.居中)
                Assert.InRange(popup.Left + popup.Width / 2 - area.Width / 2, -1, 1);
            else
                Assert.Equal(new Point(area.Right - 400, area.Bottom - 300), popup.Location);
        }

        [Fact]
        public void SecondTestButtonUsesChannelTwoEscapesAndIgnoresAnEmptyAnswer()
        {
            MainForm form = Start();
            ChromiumWebBrowser browser = Browser(form);
            // The quote and backslash must come out escaped as \' and \\ in the script, so the
            // page's string literal stays intact.
            Answer("OK", "13'9\\");
            Click(form, "非系统客户");
            Assert.Matches(@"^addTrackLog\('13\\'9\\\\',1,'[^']+','2'\)$", browser.Scripts.Last());

            int scripts = browser.Scripts.Count, forms = Application.OpenForms.Count;
            // An empty answer must neither run a script nor open a form.
            Answer("OK", "");
            Click(form, "非系统客户");
            Assert.Equal(scripts, browser.Scripts.Count);
            Assert.Equal(forms, Application.OpenForms.Count);
        }

        [Fact]
        public void DeviceEventsLogCallsAndWatchdogReopensRemovedDevice()
        {
            MainForm form = Start();
            ChromiumWebBrowser browser = Browser(form);

            // The raw text carries a leading 0 that the logged number lacks; channel 0 shows as
            // channelID 1 in the popup address.
            Event(form, 0, 4, 0, "013800138000");
            Assert.Matches(@"^addTrackLog\('13800138000',1,'[^']+','1'\)$", browser.Scripts.Last());
            Assert.EndsWith("phone=13800138000&channelID=1&popType=10", Browser(Open<CstDetailForm>()).Address);
            // The follow-up event without text logs the same number with 4 as its second value.
            Event(form, 0, 5, 0, "");
            Assert.StartsWith("addTrackLog('13800138000',4,", browser.Scripts.Last());
            // Channel 1 shows as '2' in the log once both of its events have come.
            Event(form, 1, 20, 0, "13700137000");
            Event(form, 1, 21, 0, "");
            Assert.Matches(@"^addTrackLog\('13700137000',2,'[^']+','2'\)$", browser.Scripts.Last());

            int lines = Log().Length;
            // Event 199 with result 3 must mark the device as in error; the loop then waits up to
            // 15 s (150 × 100 ms) for it to clear.
            Event(form, 0, 199, 3, "");
            Assert.True(form.DeviceIsError);
            for (int i = 0; i < 150 && form.DeviceIsError; i++) Pump(100);
            // Only lines written since the error are checked; the first expected message ends with
            // a space that EndsWith must match, and the last device line must be the 已打开设备 one.
            string[] logged = Log().Skip(lines).ToArray();
            Assert.Contains(logged, line => line.EndsWith("设备可能被移除 "));
            Assert.Contains(logged, line => line.EndsWith("已关闭设备"));
            Assert.EndsWith("已打开设备", logged.Last(line => line.Contains("设备")));
        }

        [Fact]
        public void PageBridgesReachTheMainWindow()
        {
            MainForm form = Start(PopTypeEnum.右下角);
            Event(form, 0, 4, 0, "13800138000");
            var corner = Open<CstDetailFormSmall>();
            // Hidden first so the later Visible check proves the bridge brought the main window
            // back.
            form.Visible = false;
            ((CstDetailFormSmall.ScriptCallbackManager)Browser(corner).JavascriptObjectRepository.Objects["googleBrower"]).redictBookPage("CY/Book?id='7'");
            // The single quotes in the path must come out escaped inside redictBookOn, and the
            // corner popup must close.
            Assert.Equal("redictBookOn('CY/Book?id=\\'7\\'')", Browser(form).Scripts.Last());
            Assert.True(form.Visible);
            Assert.True(corner.IsDisposed);

            // Changed mid-test so the next call opens the centred form instead.
            GlobalData.Settings.PopType = PopTypeEnum.居中;
            Event(form, 0, 4, 0, "13800138000");
            var centred = Open<CstDetailForm>();
            ((CstDetailForm.ScriptCallbackManager)Browser(centred).JavascriptObjectRepository.Objects["googleBrower"]).closeBookPage();
            Assert.True(centred.IsDisposed);

            // The main page's own bridge sets the border: None in full screen, Sizable after
            // leaving it.
            var page = (ScriptCallbackManager)Browser(form).JavascriptObjectRepository.Objects["googleBrower"];
            page.fullScreen();
            Assert.Equal(FormBorderStyle.None, form.FormBorderStyle);
            page.exitFullScreen();
            Assert.Equal(FormBorderStyle.Sizable, form.FormBorderStyle);
        }

        [Fact]
        public void CloseBoxHidesToTrayOrExits()
        {
            MainForm form = Start();
            // Answering with this button must hide the window but keep it alive.
            Answer("最小化到托盘");
            form.Close();
            // The text, then below it both buttons side by side, all whole.
            Assert.All(answered.Label.Concat(answered.Buttons), bounds => Assert.True(answered.Client.Contains(bounds), bounds + " outside " + answered.Client));
            // Every button shares one top edge at or below the label's bottom; Single requires
            // exactly one label.
            Assert.All(answered.Buttons, bounds => Assert.True(bounds.Top == answered.Buttons[0].Top && bounds.Top >= answered.Label.Single().Bottom));
            Assert.False(form.Visible);
            Assert.False(form.IsDisposed);

            // The second close exits, and closing the device must be the last logged step.
            Answer("直接退出");
            form.Close();
            Assert.True(form.IsDisposed);
            Assert.EndsWith("已关闭设备", Log().Last());
        }

        [Fact]
        public void UserSettingsOverrideShippedOnesWhereTheyAreSet()
        {
            // Where the first settings object sets a value, it wins; DomainAddress, not set on the
            // first, comes from the second.
            Settings merged = ObjectEx.YdmMapTo(new Settings { PopType = PopTypeEnum.右下角, InstallType = "Pad" }, new Settings { DomainAddress = "http://127.0.0.1:8080/", PopType = PopTypeEnum.居中 });
            Assert.Equal("http://127.0.0.1:8080/", merged.DomainAddress);
            Assert.Equal(PopTypeEnum.右下角, merged.PopType);
            Assert.Equal("Pad", merged.InstallType);
        }
    }
}
