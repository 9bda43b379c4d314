/*
 * Reloads on F5 and opens developer tools on F12, answering true for those two keys and false for
 * every other key so it stays unhandled.
 */
using CefSharp;
using System.Windows.Forms;

namespace BELROREN.FENREREN.Book.Winform.Cef
{
    /// <summary>
    /// F5 刷新页面，F12 打开开发者工具
    /// </summary>
    public class CEFKeyBoardHander : IKeyboardHandler
    {
        public bool OnKeyEvent(IWebBrowser browser, Keys key)
        {
            if (key == Keys.F5)
            {
                browser.Reload();
                return true;
            }

            if (key == Keys.F12)
            {
                browser.ShowDevTools();
                return true;
            }

            return false;
        }
    }
}
