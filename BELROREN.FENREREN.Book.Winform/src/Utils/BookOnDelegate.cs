namespace BELROREN.FENREREN.Book.Winform.Utils
{
    /// <summary>
    /// 来电弹窗把预订页地址交给主窗口
    /// </summary>
    public delegate void BookOnDelegate(string url);
}
