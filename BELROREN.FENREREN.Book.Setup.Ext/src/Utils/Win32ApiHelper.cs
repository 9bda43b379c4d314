/*
 * Declares user32, kernel32 and wininet entry points together with the Win32 constants passed to
 * them. It also holds two helpers that restore or maximize a window and bring it to the
 * foreground. The helpers call ShowWindowAsync before SetForegroundWindow, so the window is shown
 * before it is activated.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace BELROREN.FENREREN.Book.Setup.Ext.Utils
{
    public static class Win32ApiHelper
    {
        /// <summary>
        /// Posting WM_SYSCOMMAND with SC_CLOSE as wParam asks a window to close as if its
        /// system-menu Close had been chosen.
        /// </summary>
        public const int WM_SYSCOMMAND = 0x0112;
        public const uint SC_CLOSE = 0xF060;
        private const int SW_SHOWNORMAL = 1;    //还原窗体到正常位置并激活
        private const int SW_MAXIMIZE = 3;    //最大化

        /// <summary>
        /// The three PostMessage overloads bind to the same user32 function and differ only in how
        /// the message and parameters are typed. The caller picks an overload by argument types,
        /// for example uint values such as SC_CLOSE.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "PostMessage", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool PostMessage(
              IntPtr hWnd,         // 信息发往的窗口的句柄
              int Msg,                  // 消息ID
              int wParam,              // 参数1
              int lParam              // 参数2
              );

        [DllImport("user32.dll", EntryPoint = "PostMessage", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool PostMessage(
              IntPtr hWnd,         // 信息发往的窗口的句柄
              int Msg,                  // 消息ID
              uint wParam,              // 参数1
              uint lParam              // 参数2
              );

        [DllImport("user32.dll", EntryPoint = "PostMessage", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool PostMessage(
              IntPtr hWnd,         // 信息发往的窗口的句柄
              uint Msg,                  // 消息ID
              IntPtr wParam,              // 参数1
              IntPtr lParam              // 参数2
              );

        [DllImport("user32.dll", EntryPoint = "FindWindow", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern IntPtr FindWindow(
          string lpClassName,  // 窗口类名
          string lpWindowName  // 窗口标题
          );

        [DllImport("user32.dll", EntryPoint = "RegisterWindowMessage", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern int RegisterWindowMessage(string lpString);

        /// <summary>
        /// The connection flags come back through dwFlag, and dwReserved is passed as 0.
        /// </summary>
        [DllImport("winInet.dll", EntryPoint = "InternetGetConnectedState")]
        public static extern bool InternetGetConnectedState(ref int dwFlag, int dwReserved);

        /// <summary>
        /// The show request is posted rather than sent, so the call does not wait on a target
        /// window that is not responding.
        /// </summary>
        [DllImport("User32.dll", EntryPoint = "ShowWindowAsync")]
        public static extern bool ShowWindowAsync(IntPtr hWnd, int cmdShow);//调用api窗口显示api
        [DllImport("User32.dll", EntryPoint = "SetForegroundWindow")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);//调用api窗口选中api

        /// <summary>
        /// 显示外部进程窗体
        /// </summary>
        /// <param name="process"></param>
        public static void ShowWindowForeground(Process process)
        {
            // MainWindowHandle is zero when the process has no visible main window, and then
            // neither call affects any window.
            ShowWindowAsync(process.MainWindowHandle, SW_SHOWNORMAL);
            SetForegroundWindow(process.MainWindowHandle);
        }

        /// <summary>
        /// 显示窗体
        /// </summary>
        /// <param name="windowName">进程名称</param>
        public static String ShowProcessByName(string windowName)
        {
            try
            {
                IntPtr hWnd = FindWindow(null, windowName);     //获得进程主窗口句柄
                ShowWindowAsync(hWnd, SW_MAXIMIZE);             //最大化
                SetForegroundWindow(hWnd);
                return hWnd.ToString();
            }
            catch (Exception)
            {
                return "0";
            }
        }


        /// <summary>
        /// This is the ANSI entry point with no CharSet given, so both strings are marshalled as
        /// ANSI text and time is in milliseconds.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "MessageBoxTimeoutA")]
        public static extern int MessageBoxTimeoutA(IntPtr hWnd, String msg, String Caps, int type, int Id, int time);

        /// <summary>
        /// 指定模态窗口运行
        /// </summary>
        /// <param name="hWndChild"></param>
        /// <param name="hWndNewParent"></param>
        /// <returns></returns>
        [DllImport("user32.dll", SetLastError = true)]
        public static extern IntPtr SetParent(IntPtr hWndChild, IntPtr hWndNewParent);

        /// <summary>
        /// The fsModifiers argument takes a combination of KeyModifiers flags, and vk is a
        /// virtual-key code. The id must match the one later passed to UnregisterHotKey.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool RegisterHotKey(IntPtr hWnd, uint id, KeyModifiers fsModifiers, uint vk);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool UnregisterHotKey(IntPtr hWnd, uint id);


        public const int KEYEVENTF_KEYDOWN = 0;　　//定义键盘动作的标志
        public const int KEYEVENTF_KEYUP = 2;

        /// <summary>
        /// The atom returned for a string stays in the global atom table until GlobalDeleteAtom is
        /// called with it.
        /// </summary>
        [DllImport("kernel32", SetLastError = true)]
        public static extern uint GlobalAddAtom(string lpString);

        [DllImport("kernel32", SetLastError = true)]
        public static extern uint GlobalDeleteAtom(uint nAtom);

        /// <summary>
        /// 热键修饰符
        /// </summary>
        [Flags]
        public enum KeyModifiers
        {
            None = 0,
            Alt = 1,
            Ctrl = 2,
            Shift = 4,
            WindowsKey = 8
        }

    }
}
