/*
 * Collects user32 and kernel32 imports for sending and posting window messages, passing strings
 * through WM_COPYDATA in wide or ANSI form, and reading or setting the system clock.
 */
using System;
using System.Data.SqlClient;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Web;
using System.Drawing;

namespace App
{
    public static class NativeMethods
    {
        /// <summary>
        /// The field order follows COPYDATASTRUCT: a pointer-sized value, a byte count, then the
        /// data pointer, which is marshalled here from Payload as a UTF-16 string.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct CopyDataWide
        {
            public IntPtr Data;

            public int Size;

            [MarshalAs(UnmanagedType.LPWStr)]
            public string Payload;
        }


        /// <summary>
        /// Same layout as CopyDataWide, but Payload is marshalled as a single-byte ANSI string.
        /// </summary>
        public struct CopyDataAnsi
        {
            public IntPtr Data;

            public int Size;

            [MarshalAs(UnmanagedType.LPStr)]
            public string Payload;
        }

        public const int ValueNone = 0x0000;

        [DllImport("user32.dll")]
        public static extern int SendMessage(int hWnd, int msg, int wParam, int lParam);

        [DllImport("user32.dll")]
        public static extern int PostMessage(int hWnd, int msg, int wParam, int lParam);

        /// <summary>
        /// These overloads take the structure by ref as lParam, so the marshaller passes its
        /// address with the message.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SendMessage")]
        public static extern int SendMessage(int hWnd, int msg, int wParam, ref CopyDataWide data);

        [DllImport("user32.dll", EntryPoint = "SendMessage")]
        public static extern int SendMessage(int hWnd, int msg, int wParam, ref CopyDataAnsi data);

        public const int Value1024 = 1 << 10;

        public const int Value32768 = 1 << 15;

        /// <summary>
        /// Sets bits 10 and 15 together: 1024 | 32768 = 49152.
        /// </summary>
        public const int Value49152 = Value1024 | Value32768;

        public const int WmCopyData = 0x4A;

        /// <summary>
        /// The field order matches the Win32 SYSTEMTIME structure; GetSystemTime and SetSystemTime
        /// work in UTC.
        /// </summary>
        public struct SystemTime
        {
            public ushort Year;

            public ushort Month;

            public ushort DayOfWeek;

            public ushort Day;

            public ushort Hour;

            public ushort Minute;

            public ushort Second;

            public ushort Milliseconds;
        }

        [DllImport("kernel32.dll")]
        public static extern void GetSystemTime(ref SystemTime time);

        [DllImport("kernel32.dll")]
        public static extern uint SetSystemTime(ref SystemTime time);
    }
}
