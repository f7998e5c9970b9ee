/*
 * Declares the winmm.dll entry points used to play media through MCI command strings and to drive
 * a MIDI output device: open it, send short messages, then close it. The handle that midiOutOpen
 * fills in is the one midiOutShortMsg and midiOutClose take.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace QMelody.Ui.Utils
{
    internal class NativeMethod
    {
        internal delegate void MidiCallBack(int handle, int msg, int instance, int param1, int param2);
        /// <summary>
        /// 播放MIDI文件
        /// </summary>
        [DllImport("winmm.dll")]
        internal static extern int mciSendString(string command, StringBuilder returnValue, int returnLength, IntPtr winHandle);
        /// <summary>
        /// 开始传送,初始化midi串口
        /// </summary>
        internal static int midiOutOpen(ref IntPtr handle, int deviceId, MidiCallBack proc, int instance, int flags)
        {
            IntPtr nativeHandle;
            // The int instance is widened to IntPtr to match the native pointer-sized parameter.
            // The out handle is then copied into the caller's ref handle whatever result code
            // comes back.
            int result = midiOutOpenNative(out nativeHandle, deviceId, proc, (IntPtr)instance, flags);
            handle = nativeHandle;
            return result;
        }
        [DllImport("winmm.dll", EntryPoint = "midiOutOpen")]
        private static extern int midiOutOpenNative(out IntPtr handle, int deviceId, MidiCallBack proc, IntPtr instance, int flags);
        /// <summary>
        /// 向midi串口发送一个短消息
        /// </summary>
        [DllImport("winmm.dll")]
        internal static extern int midiOutShortMsg(IntPtr handle, int message);
        /// <summary>
        /// 关闭midi串口
        /// </summary>
        [DllImport("winmm.dll")]
        internal static extern int midiOutClose(IntPtr handle);
    }
}
