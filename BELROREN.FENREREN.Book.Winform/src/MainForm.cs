/*
 * Main window that hosts a Chromium browser on the configured site and links a telephone device
 * SDK to it. OpenDevice registers ProcEvent_Callback on each channel. The callback tracks the
 * current number in tmpPhone, writes call records into the page through AddTrackLog, and posts
 * ReturnTel so a detail window opens in the PopType style. Detail windows call RedictBookOn to
 * drive the page and bring this window forward. A background loop reopens the device every 10
 * seconds while DeviceIsError is set, and closing offers tray hiding or a full exit.
 */
using CefSharp;
using CefSharp.WinForms;
using BELROREN.FENREREN.Book.Winform.Cef;
using BELROREN.FENREREN.Book.Winform.CCSDK;
using BELROREN.FENREREN.Book.Winform.Utils;
using Microsoft.VisualBasic;
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace BELROREN.FENREREN.Book.Winform
{
    /// <summary>
    /// 设备异常处理委托
    /// </summary>
    delegate void DeviceErrorHandler();

    public partial class MainForm : Form
    {
        #region 
        /// <summary>
        /// wb
        /// </summary>
        public ChromiumWebBrowser wb { get; set; } = null;

        /// <summary>
        /// 缩放比例
        /// </summary>
        public Double Rate { get; set; }

        /// <summary>
        /// 上一次弹窗的通道ID
        /// </summary>
        public int LastPopChanleId { get; set; }

        /// <summary>
        /// Starts true, so the monitoring loop keeps retrying OpenDevice every 10 seconds until a
        /// device opens. OpenDevice clears it only after it gets a nonzero channel count, and event
        /// type 199 sets it again.
        /// </summary>
        public bool DeviceIsError { get; set; } = true;

        #endregion

        #region SDK模型定义和SDK函数定义
        /// <summary>
        /// CCSDK事件回调
        /// </summary>
        /// <param name="uChannelID">通道ID</param>
        /// <param name="dwUserData">用户信息</param>
        /// <param name="lType"></param>
        /// <param name="lHandle"></param>
        /// <param name="lResult"></param>
        /// <param name="lParam">来电长度</param>
        /// <param name="pData">回调的数据</param>
        /// <param name="pDataEx"></param>
        /// <returns></returns>
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        delegate int ProcEventCallback(short uChannelID, int dwUserData, int lType, int lHandle, int lResult, int lParam, IntPtr pData, IntPtr pDataEx);

        /// <summary>
        /// Kept in a field so the delegate stays reachable while the native library holds the
        /// function pointer made from it; a local could be garbage-collected after OpenDevice
        /// returns.
        /// </summary>
        ProcEventCallback procEvent;

        /// <summary>
        /// 显示来电详情委托
        /// </summary>
        delegate void ShowCstDetailFormHandler(string tel, string channelID);

        #endregion

        /// <summary>
        /// 保存当前拨打的客户的电话信息
        /// 之所以要定义这个，是当电话机挂机后，就拿不到电话号码了
        /// </summary>
        private string tmpPhone = string.Empty;

        public MainForm()
        {
            InitializeComponent();

            // The two buttons that simulate incoming calls stay visible only when IsTest is set.
            if (!GlobalData.Settings.IsTest)
            {
                button1.Visible = false;
                button2.Visible = false;
            }

            Control.CheckForIllegalCrossThreadCalls = false;

            this.WindowState = FormWindowState.Maximized;

            // Syncs the clock at startup; the monitoring loop repeats this every 10 seconds.
            TimeHelper.SetTime();
        }

        private void MainForm_Load(object sender, EventArgs e)
        {
            this.HelpButton = true;
            CheckAutoStart();
            CheckException();
            // InitCef must run before OpenDevice, because device callbacks call AddTrackLog, which
            // uses wb.
            InitCef();
            OpenDevice();
        }

        private void nIcon_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            // Restores the window only from the minimized state, which is how the tray option
            // leaves it.
            if (this.WindowState == FormWindowState.Minimized)
            {
                this.Visible = true;

                this.WindowState = FormWindowState.Maximized;

                Activate();
            }
        }

        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            var dr = MessageBoxEx.Show("请选择关闭程序关闭方式", "关闭程序", MessageBoxButtons.YesNo, new string[] { "最小化到托盘", "直接退出" });

            // Yes is taken as minimizing to the tray; any other answer exits the application.
            if (dr == DialogResult.Yes)
            {
                // Only a user-initiated close is cancelled and turned into hiding; for other close
                // reasons the form closes normally.
                if (e.CloseReason == CloseReason.UserClosing)
                {
                    e.Cancel = true;

                    this.WindowState = FormWindowState.Minimized;

                    nIcon.Visible = true;

                    this.Visible = false;
                }
                else
                {

                }
            }
            else
            {
                CloseApp();
            }
        }

        private void 退出ToolStripMenuItem_Click(object sender, EventArgs e)
        {
            CloseApp();
        }

        /// <summary>
        /// 退出应用
        /// </summary>
        private void CloseApp()
        {
            this.Dispose();
            Close();
            CloseDevice();
        }

        /// <summary>
        /// 连接设备
        /// </summary>
        public void OpenDevice()
        {
            try
            {
                uint devResult = BriSDKLib.QNV_OpenDevice(0, 0, "");

                // A nonzero result means the device opened; zero goes to the failure log and
                // leaves DeviceIsError unchanged, so the loop retries.
                if (devResult > 0)
                {
                    // The result is used as the channel count: the loop below registers the
                    // callback once per channel, from 0 up to one less than this value.
                    var num = BriSDKLib.QNV_DevInfo(0, 7);

                    if (num <= 0)
                    {
                        Logger.WriteRunningLog("打开设备失败");

                        return;
                    }

                    DeviceIsError = false;

                    procEvent = new ProcEventCallback(ProcEvent_Callback);

                    for (short i = 0; i < BriSDKLib.QNV_DevInfo(0, 7); i++)
                    {
                        // Registers procEvent for channel i; the pointer comes from the field, so
                        // it stays valid after this method returns.
                        BriSDKLib.QNV_Event(i, 32, (int)this.Handle, Marshal.GetFunctionPointerForDelegate(procEvent), new StringBuilder(0), 0);
                    }

                    Logger.WriteRunningLog("已打开设备");
                }
                else
                {
                    Logger.WriteRunningLog("打开设备失败");
                }
            }
            catch (Exception ex)
            {
                Logger.WriteRunningLog("打开设备连接出现问题:" + ex.Message);
            }
        }

        /// <summary>
        /// SDK回调方法独立单独抽取出来
        /// </summary>
        /// <param name="uChannelID"></param>
        /// <param name="dwUserData"></param>
        /// <param name="lType"></param>
        /// <param name="lHandle"></param>
        /// <param name="lResult"></param>
        /// <param name="lParam"></param>
        /// <param name="pData"></param>
        /// <param name="pDataEx"></param>
        /// <returns></returns>
        int ProcEvent_Callback(short uChannelID, int dwUserData, int lType, int lHandle, int lResult, int lParam, IntPtr pData, IntPtr pDataEx)
        {
            // Copies the native event into a managed record, reads its text as the phone number,
            // then acts on the event type.
            BriSDKLib.TBriEvent_Data eventData = new BriSDKLib.TBriEvent_Data();
            eventData.uChannelID = uChannelID;
            eventData.lEventType = lType;
            eventData.lEventHandle = lHandle;
            eventData.lParam = lParam;
            eventData.lResult = lResult;
            eventData.szData = new byte[600];
            // Copies 599 bytes into the 600-byte buffer, so the last byte stays zero; NULs are
            // stripped when the bytes are decoded.
            Marshal.Copy(pData, eventData.szData, 0, 599);

            //接收到的号码
            string tel = FromASCIIByteArray(eventData.szData);

            // Drops one leading 0 from 12-character numbers that start with 01, e.g. 013812345678
            // becomes 13812345678.
            if (tel.Length == 12 && tel.StartsWith("01"))
                tel = tel.Substring(1);

            // Stays empty for event types without a case, so no log line is written for them.
            string strEventData = string.Empty;

            //当前通道号
            var channelID = (eventData.uChannelID + 1).ToString();

            switch (eventData.lEventType)
            {
                case 1:
                    {
                        strEventData = "通道" + (eventData.uChannelID + 1).ToString() + "：电话机摘机";
                        // Stores the zero-based channel, unlike the one-based channelID string
                        // used for the page and logs; e.g. SDK channel 0 appears as "1" there.
                        LastPopChanleId = eventData.uChannelID;
                        break;
                    }
                // Hanging up forgets the held number, so a later missed-call or ringback event
                // would record an empty phone.
                case 2:
                    {
                        strEventData = "通道" + (eventData.uChannelID + 1).ToString() + "：电话机挂机";

                        //清空当前拨打的电话号码
                        tmpPhone = string.Empty;

                        break;
                    }
                case 3:
                    {
                        strEventData = "通道" + (eventData.uChannelID + 1).ToString() + "：来电响铃";
                        break;
                    }
                case 4:
                    {
                        strEventData = "通道" + (eventData.uChannelID + 1).ToString() + "：接收到来电号码 " + tel;

                        //保存当前拨打的电话号码
                        tmpPhone = tel;

                        // Records the incoming call in the page as call type 1 before the detail
                        // window is requested.
                        AddTrackLog(tel, 1, channelID);

                        ShowCstDetailFormHandler handler = new ShowCstDetailFormHandler(ReturnTel);

                        // ReturnTel creates forms, so it is posted to the window's thread rather
                        // than run inside the callback; BeginInvoke returns without waiting.
                        this.BeginInvoke(handler, new string[] { tel.Replace("\0", string.Empty), channelID });

                        break;
                    }
                case 5:
                    {
                        strEventData = "通道" + (eventData.uChannelID + 1).ToString() + "：停止呼入，产生一个未接电话 ";

                        // A missed call is recorded as call type 4 with the number saved when it
                        // arrived.
                        AddTrackLog(tmpPhone, 4, channelID);

                        //清空当前拨打的电话号码
                        tmpPhone = string.Empty;
                        break;
                    }
                case 15:
                    {
                        strEventData = "通道" + (eventData.uChannelID + 1).ToString() + "：接收到按键 " + FromASCIIByteArray(eventData.szData);
                        break;
                    }
                case 17:
                    {
                        strEventData = "通道" + (eventData.uChannelID + 1).ToString() + "：远程挂机 ";
                        break;
                    }
                case 18:
                    {
                        strEventData = "通道" + (eventData.uChannelID + 1).ToString() + "：接收到忙音,线路已经断开 ";
                        break;
                    }
                case 19:
                    {
                        strEventData = "通道" + (eventData.uChannelID + 1).ToString() + "：检测到拨号音 ";
                        break;
                    }
                case 20:
                    {
                        strEventData = "通道" + (eventData.uChannelID + 1).ToString() + "：电话机拨号 " + FromASCIIByteArray(eventData.szData);
                        // The dialed number is held until ringback, when it is recorded.
                        tmpPhone = tel;
                        break;
                    }
                // Software dialing holds the number the same way handset dialing does.
                case 106:
                    {
                        strEventData = "通道" + (eventData.uChannelID + 1).ToString() + "：软件拨号 " + FromASCIIByteArray(eventData.szData);
                        tmpPhone = tel;
                        break;
                    }
                case 21:
                    {
                        strEventData = "通道" + (eventData.uChannelID + 1).ToString() + "：拨号后接收到回铃音 ";

                        // Ringback after dialing records the held number as call type 2, then
                        // clears it.
                        AddTrackLog(tmpPhone, 2, channelID);

                        //清空当前拨打的电话号码
                        tmpPhone = string.Empty;
                        break;
                    }
                case 199:
                    {
                        // Only result 3 gets a log line, but every event of this type marks the
                        // device as failed, so the monitoring loop reopens it within about 10
                        // seconds.
                        if (eventData.lResult == 3)
                        {//设备异常

                            strEventData = "通道" + (eventData.uChannelID + 1).ToString() + "：设备可能被移除 ";
                        }

                        DeviceIsError = true;

                        break;
                    }
                default:
                    break;
            }

            if (strEventData.Length > 0)
            {
                Logger.WriteRunningLog(strEventData);
            }

            return 1;
        }

        /// <summary>
        /// 关闭设备
        /// </summary>
        public void CloseDevice()
        {
            try
            {
                BriSDKLib.QNV_CloseDevice(255, 0);//直接关闭所有设备

                Logger.WriteRunningLog("已关闭设备");
            }
            catch (Exception ex)
            {
                Logger.WriteRunningLog("关闭设备连接出现问题:" + ex.Message);
            }
        }

        #region 公用转换方法

        /// <summary>
        /// UNICODE编码转换为string
        /// </summary>
        public string FromUnicodeByteArray(byte[] characters)
        {
            // Decodes UTF-16 little-endian and, unlike FromASCIIByteArray, keeps NUL characters.
            UnicodeEncoding encoding = new UnicodeEncoding();

            string constructedString = encoding.GetString(characters);

            return (constructedString);
        }

        /// <summary>
        /// ascii编码转换为string
        /// </summary>
        public string FromASCIIByteArray(byte[] characters)
        {
            ASCIIEncoding encoding = new ASCIIEncoding();

            // Removing every NUL turns the zero-padded SDK buffer into the text it holds; bytes
            // above 127 decode as '?'.
            string constructedString = encoding.GetString(characters).Replace("\0", string.Empty);

            return (constructedString);
        }

        /// <summary>
        /// 转义为JavaScript单引号字符串内容
        /// </summary>
        private static string EscapeJsString(string value)
        {
            // Backslashes are doubled first so the escapes added afterwards are not doubled again;
            // e.g. a'b becomes a\'b, and null yields an empty string.
            return (value ?? string.Empty).Replace("\\", "\\\\").Replace("'", "\\'").Replace("\r", "\\r").Replace("\n", "\\n");
        }

        #endregion

        #region Cef

        /// <summary>
        /// 初始化cef
        /// </summary>
        private void InitCef()
        {
            // Opens the configured site; RedictBookOn and AddTrackLog later run its redictBookOn
            // and addTrackLog script functions.
            wb = new ChromiumWebBrowser(GlobalData.Settings.DomainAddress);

            wb.Dock = DockStyle.Fill;

            //JavaScript调用C#的方式注册JS对象
            wb.JavascriptObjectRepository.Settings.LegacyBindingEnabled = true;
            // Exposes a ScriptCallbackManager that points back at this form to page script under
            // the name googleBrower.
            wb.JavascriptObjectRepository.Register("googleBrower", new ScriptCallbackManager { Form = this }, isAsync: false, options: BindingOptions.DefaultBinder);


            wb.KeyboardHandler = new CEFKeyBoardHander();

            wb.DownloadHandler = new DownLoadFileHandler();

            // Runs on every frame load, so the zoom is applied again after each navigation. A
            // ZoomRate of 0 means unset. The first load measures DPI and saves it, and later runs
            // reuse the stored value. ZoomRate is a scale factor; the browser's zoom level is its
            // logarithm to base 1.2, so 1 means no zoom.
            wb.FrameLoadEnd += (sender, e) =>
            {
                var currentBrowser = (ChromiumWebBrowser)sender;

                //获取系统缩放比例
                if (GlobalData.Settings.ZoomRate == 0)
                {
                    GlobalData.Settings.ZoomRate = GetWinScaling();
                    GlobalData.SaveSetting(GlobalData.Settings);
                }

                currentBrowser.SetZoomLevel(Math.Log(GlobalData.Settings.ZoomRate, 1.2));
            };

            //初始化设置cookie
            Controls.Add(wb);
            CookieSet();

            wb.LoadingStateChanged += (sender, e) =>
            {
            };
        }

        /// <summary>
        /// Cookie设置
        /// </summary>
        private void CookieSet()
        {
            var cookieManager = CefSharp.Cef.GetGlobalCookieManager();

            // Sets isCsEnter=1 for the configured domain with the latest possible expiry; the
            // returned task is not awaited.
            cookieManager.SetCookieAsync(GlobalData.Settings.DomainAddress, new Cookie()
            {
                Name = "isCsEnter",
                Value = "1",
                Expires = DateTime.MaxValue
            });
        }

        /// <summary>
        /// 开始显示
        /// </summary>
        /// <param name="tel"></param>
        private void ReturnTel(string tel, string channelID)
        {
            // Chooses the window by PopType: 居中 maximizes this window and shows a centered
            // CstDetailForm, 右下角 shows a CstDetailFormSmall, and any other value shows nothing.
            if (GlobalData.Settings.PopType == PopTypeEnum.居中)
            {
                if (this.WindowState != FormWindowState.Maximized)
                {
                    this.WindowState = FormWindowState.Maximized;
                }

                CstDetailForm cstDetailForm = new CstDetailForm(tel, channelID);

                cstDetailForm.StartPosition = FormStartPosition.CenterScreen;

                cstDetailForm.Text = "来电";

                cstDetailForm.Width = GlobalData.Settings.DetailWidth;

                cstDetailForm.Height = GlobalData.Settings.DetaiHeight;

                // RedictBookOn receives the URL when the detail page calls redictBookPage.
                cstDetailForm.bookOnDelegate += RedictBookOn;

                cstDetailForm.Show();

                cstDetailForm.Activate();
            }
            else if (GlobalData.Settings.PopType == PopTypeEnum.右下角)
            {
                CstDetailFormSmall cstDetailFormSmall = new CstDetailFormSmall(tel, channelID);

                // CstDetailFormSmall switches to a manual bottom-right position in its Load
                // handler, so this setting does not decide where it appears.
                cstDetailFormSmall.StartPosition = FormStartPosition.CenterScreen;

                cstDetailFormSmall.bookOnDelegate += RedictBookOn;

                cstDetailFormSmall.Width = GlobalData.Settings.DetailWidth;

                cstDetailFormSmall.Height = GlobalData.Settings.DetaiHeight;

                cstDetailFormSmall.Show();
            }
        }

        /// <summary>
        /// 显示主窗口
        /// </summary>
        private void RedictBookOn(string url)
        {
            // Runs the page's redictBookOn with the escaped URL and blocks until it finishes, then
            // waits another 500 ms before showing, activating and maximizing this window.
            var task = wb.EvaluateScriptAsync("redictBookOn('" + EscapeJsString(url) + "')");

            task.Wait();

            System.Threading.Thread.Sleep(500);

            this.Visible = true;

            Activate();

            this.WindowState = FormWindowState.Maximized;
        }

        /// <summary>
        /// 添加轨迹
        /// </summary>
        private void AddTrackLog(string phone, int callType, string channelID)
        {
            // Builds addTrackLog('phone', type, 'yyyy-MM-dd HH:mm:ss', 'channel') with local time,
            // e.g. type 1 for an incoming call on channel "1". It then blocks until the script
            // finishes, plus another 500 ms.
            var script = string.Format("addTrackLog('{0}',{1},'{2}','{3}')", EscapeJsString(phone), callType, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), EscapeJsString(channelID));

            var task = wb.EvaluateScriptAsync(script);

            task.Wait();

            System.Threading.Thread.Sleep(500);
        }

        #endregion


        #region app

        /// <summary>
        /// 检测自动启动逻辑
        /// </summary>
        private void CheckAutoStart()
        {
            // Registers auto start only when the application's registry key is absent, so an
            // existing entry is left as it is.
            if (!RegistryHelper.IsExistApplicationKey())
            {
                RegistryHelper.SetAutoStart();
            }
        }

        #endregion

        #region 检测异常

        /// <summary>
        /// 当设备异常后，需要重新检测安装
        /// </summary>
        private void CheckException()
        {
            // Runs as a background thread, so it does not keep the process alive. Each pass sleeps
            // first, so the first check comes 10 seconds in and OpenDevice in MainForm_Load makes
            // the first attempt.
            Thread processThread = new Thread(new ThreadStart(() =>
            {
                while (true)
                {
                    try
                    {
                        System.Threading.Thread.Sleep(10000);

                        // The reopen is posted to the UI thread; while the device stays failed,
                        // another reopen is queued every 10 seconds.
                        if (DeviceIsError)
                        {
                            DeviceErrorHandler deviceErrorDelegate = new DeviceErrorHandler(DeviceErrorHandler_Callbak);

                            //主线程处理
                            this.BeginInvoke(deviceErrorDelegate);
                        }

                        //每10秒同步时间
                        TimeHelper.SetTime();
                    }
                    catch (Exception)
                    {

                    }
                }
            }))
            {
                IsBackground = true
            };

            processThread.Start();
        }

        private void DeviceErrorHandler_Callbak()
        {
            // Closes all devices before reopening, so the callbacks are registered again from the
            // start.
            CloseDevice();

            OpenDevice();
        }

        #endregion

        /// <summary>
        /// 模拟生成电话，并传送到页面
        /// </summary>
        private void button1_Click(object sender, EventArgs e)
        {
            // Test hook that records a call and pops the detail window as if the number arrived on
            // channel 1; empty or cancelled input does nothing.
            string phone = Interaction.InputBox("请输入电话", "输入电话", "", 200, 200);

            if (!string.IsNullOrEmpty(phone))
            {
                AddTrackLog(phone, 1, "1");

                ReturnTel(phone, "1");
            }
        }

        /// <summary>
        /// Same simulation as button1_Click, on channel 2.
        /// </summary>
        private void button2_Click(object sender, EventArgs e)
        {
            string phone = Interaction.InputBox("请输入电话", "输入电话", "", 200, 200);

            if (!string.IsNullOrEmpty(phone))
            {
                AddTrackLog(phone, 1, "2");

                ReturnTel(phone, "2");
            }
        }

        /// <summary>  
        /// 获取当前系统DPI缩放比例  
        /// </summary>  
        /// <returns></returns>  
        public double GetWinScaling()
        {
            int i;
            // Reads the horizontal DPI of this window. The listed DPI steps map to scale factors,
            // and any other value, e.g. 168, falls back to 1. At 120 DPI the result 1.25 becomes a
            // browser zoom level of about 1.22.
            Graphics graphics = this.CreateGraphics();
            i = (int)graphics.DpiX;
            graphics.Dispose();
            if (i == 96)
            {   //原分辨率100%
                return 1;
            }
            else if (i == 120)
            {  //原分辨率125%
                return 1.25;
            }
            else if (i == 144)
            {  //原分辨率150%
                return 1.5;
            }
            else if (i == 192)
            {   //原分辨率200%
                return 2;
            }
            else if (i == 216)
            {   //原分辨率225%
                return 2.25;
            }
            return 1;
        }

        /// <summary>
        /// 全屏
        /// </summary>
        public void FullScreen()
        {
            // Hides the window while removing the border, then shows it again maximized.
            this.SetVisibleCore(false);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.WindowState = System.Windows.Forms.FormWindowState.Maximized;
            this.SetVisibleCore(true);
        }

        /// <summary>
        /// 退出全屏
        /// </summary>
        public void ExitFullScreen()
        {
            // Reverses FullScreen by restoring a sizable border while hidden; the window stays
            // maximized.
            this.SetVisibleCore(false);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.Sizable;
            this.WindowState = System.Windows.Forms.FormWindowState.Maximized;
            this.SetVisibleCore(true);
        }
    }
}
