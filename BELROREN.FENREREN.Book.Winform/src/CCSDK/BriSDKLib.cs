/*
 * Declares the stdcall entry points of the phone box library qnviccub.dll and the event record it
 * fills. RecordingManager opens the device, reads the channel count with DevInfo type 7, registers
 * a callback per channel with Event type 32 and closes all devices with 255.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace BELROREN.FENREREN.Book.Winform.CCSDK
{
    /// <summary>
    /// USB 电话盒子 qnviccub.dll 的接口声明
    /// </summary>
    public class BriSDKLib
    {
        /// <summary>打开设备，大于 0 为成功</summary>
        [DllImport("qnviccub.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern uint QNV_OpenDevice(uint uDevType, uint uValue, string pValue);

        /// <summary>关闭设备，255 关闭所有设备</summary>
        [DllImport("qnviccub.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int QNV_CloseDevice(uint uDevType, uint uValue);

        /// <summary>设备信息，类型 7 为通道数</summary>
        [DllImport("qnviccub.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int QNV_DevInfo(int uChannelID, uint uDevInfoType);

        /// <summary>事件，类型 32 注册通道的事件回调</summary>
        [DllImport("qnviccub.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int QNV_Event(short uChannelID, uint uEventType, int dwValue, IntPtr pInValue, StringBuilder pOutValue, int dwOutValueLen);

        /// <summary>
        /// 事件数据
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct TBriEvent_Data
        {
            public short uChannelID;
            public int lEventType;
            public int lEventHandle;
            public int lResult;
            public int lParam;
            /// <summary>
            /// Marshalled inline as a fixed 600-byte array rather than a pointer; Sequential layout
            /// keeps the fields above in declaration order, so they must match the library's
            /// record.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 600)]
            public byte[] szData;
        }
    }
}
