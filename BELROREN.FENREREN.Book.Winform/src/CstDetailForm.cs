/*
 * Caller-detail window for the centered pop style. On load it fills itself with a Chromium browser
 * opened on the detail page for the given phone and channel. The page calls back through the
 * object registered as googleBrower, whose methods either forward a booking URL to bookOnDelegate
 * or close this window.
 */
using CefSharp;
using CefSharp.WinForms;
using BELROREN.FENREREN.Book.Winform.Cef;
using BELROREN.FENREREN.Book.Winform.Utils;
using System;
using System.Windows.Forms;

namespace BELROREN.FENREREN.Book.Winform
{
    public partial class CstDetailForm : Form
    {
        /// <summary>
        /// Set by the creator before showing; if it is still null when the page asks to open a
        /// booking, the invocation throws and the failure is only logged.
        /// </summary>
        public BookOnDelegate bookOnDelegate;

        private ChromiumWebBrowser wb = null;

        string _phone = "10000000000";

        string _channelID = string.Empty;

        public CstDetailForm(string phone, string channelID)
        {
            _phone = phone;

            _channelID = channelID;

            InitializeComponent();
        }

        private void CstDetailForm_Load(object sender, EventArgs e)
        {
            InitCef();
        }

        private void InitCef()
        {
            // Sends popType=10, while the small popup requests the same page with 20.
            wb = new ChromiumWebBrowser(GlobalData.Settings.DomainAddress + "CY/CY19/CY19DetailForWpf?phone=" + _phone + "&channelID=" + _channelID + "&popType=10");

            wb.KeyboardHandler = new CEFKeyBoardHander();

            wb.MenuHandler = new MenuHandler();

            wb.JavascriptObjectRepository.Settings.LegacyBindingEnabled = true;

            // The page can call only redictBookPage and closeBookPage on this object; each holds
            // the form passed in here.
            wb.JavascriptObjectRepository.Register("googleBrower", new ScriptCallbackManager(this), isAsync: false, options: BindingOptions.DefaultBinder);

            wb.Dock = DockStyle.Fill;

            this.Controls.Add(wb);
        }

        /// <summary>
        /// 类似于JavaScript的回调管理类
        /// </summary>
        public class ScriptCallbackManager
        {
            CstDetailForm _cstDetailForm;

            public ScriptCallbackManager(CstDetailForm cstDetailForm)
            {
                _cstDetailForm = cstDetailForm;
            }

            /// <summary>
            /// Leaves the window open after handing the URL to the main window; closing is left to
            /// closeBookPage.
            /// </summary>
            public void redictBookPage(string url)
            {
                try
                {
                    _cstDetailForm.bookOnDelegate(url);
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
    }
}
