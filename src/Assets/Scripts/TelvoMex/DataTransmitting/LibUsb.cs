/*
 * Declares the libusb-1.0 entry points and the device descriptor layout for marshalling. A caller
 * follows libusb's order: init a context, get the device list, read descriptors, open a device and
 * claim an interface, run bulk transfers, then release, close, free the list and exit. The library
 * name has no extension, so the runtime resolves the platform's file. Int results follow libusb: 0
 * or a count on success, negative error codes otherwise.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace TelvoMex.Scripts.Handlers.DataTransmitting
{
    // P/Invoke binding of libusb-1.0 (libusb-1.0.dll, libusb-1.0.so); the C signatures of libusb.h.
    public static class LibUsb
    {
        public static class NativeMethods
        {
            const string Lib = "libusb-1.0";

            [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
            public static extern int libusb_init(out IntPtr ctx);

            [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
            public static extern void libusb_exit(IntPtr ctx);

            // Returns ssize_t; the count fits an int.
            [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
            public static extern int libusb_get_device_list(IntPtr ctx, out IntPtr list);

            /// <summary>
            /// A non-zero unref_devices drops the list's reference on each device; an opened handle
            /// keeps its own.
            /// </summary>
            [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
            public static extern void libusb_free_device_list(IntPtr list, int unref_devices);

            /// <summary>
            /// Field order and the sequential layout must match the 18-byte C struct, or the fields
            /// after a mismatch read the wrong bytes.
            /// </summary>
            [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
            public static extern int libusb_get_device_descriptor(IntPtr dev, ref DeviceDescriptor desc);

            [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
            public static extern int libusb_open(IntPtr dev, out IntPtr dev_handle);

            [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
            public static extern void libusb_close(IntPtr dev_handle);

            [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
            public static extern int libusb_claim_interface(IntPtr dev_handle, int interface_number);

            [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
            public static extern int libusb_release_interface(IntPtr dev_handle, int interface_number);

            /// <summary>
            /// desc_index comes from iManufacturer, iProduct or iSerialNumber, where 0 means no
            /// string; the StringBuilder needs capacity for length bytes.
            /// </summary>
            [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
            public static extern int libusb_get_string_descriptor_ascii(IntPtr dev_handle, byte desc_index, StringBuilder data, int length);

            /// <summary>
            /// actual_length receives the bytes moved even when the call times out; timeout is in
            /// milliseconds, and 0 means no limit.
            /// </summary>
            [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
            public static extern int libusb_bulk_transfer(IntPtr dev_handle, byte endpoint, [In, Out] byte[] data, int length, ref int actual_length, uint timeout);
        }

        // struct libusb_device_descriptor (18 bytes)
        [StructLayout(LayoutKind.Sequential)]
        public struct DeviceDescriptor
        {
            public byte bLength;
            public byte bDescriptorType;
            public ushort bcdUSB;
            public byte bDeviceClass;
            public byte bDeviceSubClass;
            public byte bDeviceProtocol;
            public byte bMaxPacketSize0;
            public ushort idVendor;
            public ushort idProduct;
            public ushort bcdDevice;
            public byte iManufacturer;
            public byte iProduct;
            public byte iSerialNumber;
            public byte bNumConfigurations;
        }
    }
}
