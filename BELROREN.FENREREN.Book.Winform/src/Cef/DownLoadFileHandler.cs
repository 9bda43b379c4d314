/*
 * Lets the user pick each download's path in a save dialog prefilled with the suggested name; any
 * result but OK returns null, cancelling the download.
 */
using CefSharp;
using System.Windows.Forms;

namespace BELROREN.FENREREN.Book.Winform.Cef
{
    /// <summary>
    /// 下载文件时由用户选择保存位置
    /// </summary>
    public class DownLoadFileHandler : IDownloadHandler
    {
        public string OnBeforeDownload(IWebBrowser browser, string url, string suggestedFileName)
        {
            using (var dialog = new SaveFileDialog { FileName = suggestedFileName })
            {
                return dialog.ShowDialog() == DialogResult.OK ? dialog.FileName : null;
            }
        }
    }
}
