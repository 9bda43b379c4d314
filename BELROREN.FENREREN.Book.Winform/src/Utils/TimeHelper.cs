/*
 * Declares SYSTEMTIME and SetLocalTime so SetTime can copy the server's clock here; Windows
 * accepts it only when the process holds the system-time privilege.
 */
using System;
using System.Net;
using System.Runtime.InteropServices;

namespace BELROREN.FENREREN.Book.Winform.Utils
{
    /// <summary>
    /// 与预订服务器同步本机时间
    /// </summary>
    public static class TimeHelper
    {
        [StructLayout(LayoutKind.Sequential)]
        struct SYSTEMTIME
        {
            /// <summary>
            /// Eight 16-bit fields in Win32 order; SetLocalTime ignores wDayOfWeek.
            /// </summary>
            public ushort wYear, wMonth, wDayOfWeek, wDay, wHour, wMinute, wSecond, wMilliseconds;
        }

        [DllImport("kernel32", SetLastError = true)]
        static extern bool SetLocalTime(ref SYSTEMTIME time);

        /// <summary>
        /// 取服务器响应的 Date 头设为本机时间；失败只记日志
        /// </summary>
        public static void SetTime()
        {
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(GlobalData.Settings.DomainAddress);
                request.Method = "HEAD";
                // HEAD fetches only headers; after 3000 ms GetResponse throws and the catch logs
                // it.
                request.Timeout = 3000;

                DateTime serverTime;
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    // A missing Date header makes Parse throw; the GMT time is converted to local
                    // because SetLocalTime takes local fields.
                    serverTime = DateTime.Parse(response.Headers["Date"]).ToLocalTime();
                }

                var time = new SYSTEMTIME { wYear = (ushort)serverTime.Year, wMonth = (ushort)serverTime.Month, wDayOfWeek = (ushort)serverTime.DayOfWeek, wDay = (ushort)serverTime.Day, wHour = (ushort)serverTime.Hour, wMinute = (ushort)serverTime.Minute, wSecond = (ushort)serverTime.Second, wMilliseconds = (ushort)serverTime.Millisecond };

                if (!SetLocalTime(ref time))
                {
                    // SetLastError keeps the Win32 error code from SetLocalTime for this log.
                    Logger.WriteRunningLog("同步时间失败:" + Marshal.GetLastWin32Error());
                }
            }
            catch (Exception ex)
            {
                Logger.WriteRunningLog("同步时间失败:" + ex.Message);
            }
        }
    }
}
