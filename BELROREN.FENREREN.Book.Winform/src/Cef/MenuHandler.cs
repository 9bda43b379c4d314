/*
 * Clears every context menu model, so right-clicking the page shows nothing.
 */
using CefSharp;
using System.Collections.Generic;

namespace BELROREN.FENREREN.Book.Winform.Cef
{
    /// <summary>
    /// 页面不显示右键菜单
    /// </summary>
    public class MenuHandler : IContextMenuHandler
    {
        public void OnBeforeContextMenu(IWebBrowser browser, IList<string> model)
        {
            model.Clear();
        }
    }
}
