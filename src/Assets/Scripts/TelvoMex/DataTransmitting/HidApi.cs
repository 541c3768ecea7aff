/*
 * Exposes the native hidapi functions to C# so a transport can initialize the library, enumerate
 * and open USB HID devices, exchange reports and close them. Enumeration returns a native linked
 * list of HidDeviceInfo records chained through next; the caller walks it with Marshal and must
 * release it with hid_free_enumeration. Strings inside it stay native pointers.
 */
using System;
using System.Runtime.InteropServices;

namespace TelvoMex.Scripts.Handlers.DataTransmitting
{
    // P/Invoke binding of hidapi (hidapi.dll, libhidapi.so); the C signatures of hidapi.h.
    public static class HidApi
    {
        public static class NativeMethods
        {
            const string Lib = "hidapi";

            [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
            public static extern int hid_init();

            [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
            public static extern int hid_exit();

            /// <summary>
            /// Zero for both ids matches every device, and the result is IntPtr.Zero when nothing
            /// matches.
            /// </summary>
            [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
            public static extern IntPtr hid_enumerate(ushort vendor_id, ushort product_id);

            [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
            public static extern void hid_free_enumeration(IntPtr devs);

            // serial_number: a NUL-terminated wchar_t string.
            [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
            public static extern IntPtr hid_open(ushort vendor_id, ushort product_id, IntPtr serial_number);

            [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
            public static extern void hid_close(IntPtr dev);

            // length is size_t.
            [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
            public static extern int hid_write(IntPtr dev, byte[] data, nuint length);

            /// <summary>
            /// Returns the number of bytes read, 0 when the timeout passes without a report, and -1
            /// on error.
            /// </summary>
            [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
            public static extern int hid_read_timeout(IntPtr dev, [Out] byte[] data, nuint length, int milliseconds);
        }

        // struct hid_device_info
        [StructLayout(LayoutKind.Sequential)]
        public struct HidDeviceInfo
        {
            public IntPtr path;
            public ushort vendor_id;
            public ushort product_id;
            /// <summary>
            /// wchar_t is two bytes on Windows and four on Linux, so these strings must be read
            /// with the width of the running platform.
            /// </summary>
            public IntPtr serial_number;
            public ushort release_number;
            public IntPtr manufacturer_string;
            public IntPtr product_string;
            public ushort usage_page;
            public ushort usage;
            public int interface_number;
            public IntPtr next;
        }
    }
}
