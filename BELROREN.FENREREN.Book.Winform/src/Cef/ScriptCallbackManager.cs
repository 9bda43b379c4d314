using System;

namespace BELROREN.FENREREN.Book.Winform.Cef
{
    /// <summary>
    /// 主窗口页面调用 C# 的对象（googleBrower）
    /// </summary>
    public class ScriptCallbackManager
    {
        public MainForm Form { get; set; }

        /// <summary>
        /// 全屏，在窗体线程执行
        /// </summary>
        public void fullScreen()
        {
            Form.Invoke(new Action(Form.FullScreen));
        }

        /// <summary>
        /// 退出全屏，在窗体线程执行
        /// </summary>
        public void exitFullScreen()
        {
            Form.Invoke(new Action(Form.ExitFullScreen));
        }
    }
}
