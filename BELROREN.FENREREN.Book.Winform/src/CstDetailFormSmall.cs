/*
 * Caller-detail popup for the bottom-right pop style. On load it places itself in the lower-right
 * corner of the primary screen's working area, slides in, and then hosts a Chromium browser on the
 * detail page for the given phone and channel. The page calls back through the googleBrower object
 * to hand a booking URL to bookOnDelegate or to close the popup, and closing fades the window out.
 */
using CefSharp;
using CefSharp.WinForms;
using BELROREN.FENREREN.Book.Winform.Cef;
using BELROREN.FENREREN.Book.Winform.Utils;
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace BELROREN.FENREREN.Book.Winform
{
    public partial class CstDetailFormSmall : Form
    {
        #region 窗体弹出动画

        //AnimateWindow的常量 
        private const int AW_HOR_POSITIVE = 0X00000001;
        private const int AW_HOR_NEGATIVE = 0X00000002;
        private const int AW_VER_POSITIVE = 0X00000004;
        private const int AW_VER_NEGATIVE = 0X00000008;
        private const int AW_CENTER = 0X00000010;
        private const int AW_HIDE = 0X00010000;
        private const int AW_ACTIVE = 0X00020000;
        private const int AW_SLIDE = 0X00040000;
        private const int AW_BLEND = 0X00080000;

        [DllImport("user32")]
        private static extern bool AnimateWindow(IntPtr hwnd, int dwTime, int dwFlags);

        #endregion

        public BookOnDelegate bookOnDelegate;

        /// <summary>
        /// wb
        /// </summary>
        private ChromiumWebBrowser wb = null;

        string _phone = "10000000000";

        string _channelID = string.Empty;

        public CstDetailFormSmall(string phone, string channelID)
        {
            _phone = phone;

            _channelID = channelID;

            InitializeComponent();
        }

        private void CstDetailFormSmall_Load(object sender, EventArgs e)
        {
            // The caller sets Width and Height before Show, so these are the final sizes; e.g. a
            // working area ending at x 1920 with an 800-wide form gives left 1120.
            int left = Screen.PrimaryScreen.WorkingArea.Right - this.Width;

            int top = Screen.PrimaryScreen.WorkingArea.Bottom - this.Height;

            // A manual start position lets the computed Location override the CenterScreen value
            // the creator assigns.
            this.StartPosition = FormStartPosition.Manual;

            this.Location = new System.Drawing.Point(left, top);

            // The flags are distinct bits, so adding them is the same as OR-ing them: activate the
            // window and slide it in vertically over 1000 ms.
            AnimateWindow(this.Handle, 1000, AW_SLIDE + AW_ACTIVE + AW_VER_NEGATIVE);

            InitCef();
        }

        private void InitCef()
        {
            // Same page as the centered window, but with popType=20.
            wb = new ChromiumWebBrowser(GlobalData.Settings.DomainAddress + "CY/CY19/CY19DetailForWpf?phone=" + _phone + "&channelID=" + _channelID + "&popType=20");

            wb.KeyboardHandler = new CEFKeyBoardHander();

            wb.MenuHandler = new MenuHandler();

            wb.JavascriptObjectRepository.Settings.LegacyBindingEnabled = true;

            wb.JavascriptObjectRepository.Register("googleBrower", new ScriptCallbackManager(this), isAsync: false, options: BindingOptions.DefaultBinder);

            wb.Dock = DockStyle.Fill;

            Controls.Add(wb);
        }

        /// <summary>
        /// 类似于JavaScript的回调管理类
        /// </summary>
        public class ScriptCallbackManager
        {
            CstDetailFormSmall _cstDetailForm;

            public ScriptCallbackManager(CstDetailFormSmall cstDetailForm)
            {
                _cstDetailForm = cstDetailForm;
            }

            /// <summary>
            /// Unlike the centered window, this closes the popup after handing over the URL; if the
            /// delegate throws, Close is skipped and the popup stays open.
            /// </summary>
            public void redictBookPage(string url)
            {
                try
                {
                    _cstDetailForm.bookOnDelegate(url);

                    _cstDetailForm.Close();
                }
                catch (Exception ex)
                {
                    Logger.WriteRunningLog("打开预订页面出现问题:" + ex.Message);
                }
            }

            public void closeBookPage()
            {
                _cstDetailForm.Close();
            }
        }

        private void CstDetailFormSmall_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Fades the window out over 1000 ms before it closes.
            AnimateWindow(this.Handle, 1000, AW_BLEND + AW_HIDE);
        }
    }
}
