/*
 * Implements the device transport over the hidapi native library. List enumerates devices matching
 * a vendor and product id and returns their sorted serial numbers, Open stores one device handle
 * in _handle, and Write and Read exchange reports through that handle. Results use 0 for success
 * and a non-zero value for failure.
 */
using TelvoMex.Scripts.Handlers.DataTransmitting;
using System;
using System.Collections.Generic;
using System.Text;

namespace TelvoMex
{
    public class TransacterHidapi : ITransacter
    {
        IntPtr _handle;
        public int Init()
        {
            return HidApi.NativeMethods.hid_init();
        }
        public void Exit()
        {
            HidApi.NativeMethods.hid_exit();
        }

        public int List(UInt16 vid, UInt16 pid, out string[] serials)
        {
            lock (_lockList)
            {
                serials = new string[0];
                int cnt = 0;
                IntPtr pDevInfo = HidApi.NativeMethods.hid_enumerate(vid, pid);
                IntPtr next = pDevInfo;
                while (next != IntPtr.Zero)
                {
                    var info = (HidApi.HidDeviceInfo)System.Runtime.InteropServices.Marshal.PtrToStructure(next, typeof(HidApi.HidDeviceInfo));

                    Array.Resize(ref serials, cnt + 1);
                    byte[] bytes = new byte[0];
                    // The serial is a native wide string of unknown length, so the copy grows four
                    // bytes at a time until the last four bytes are zero, taken as its terminator.
                    if (info.serial_number != IntPtr.Zero)
                        do
                        {
                            bytes = new byte[bytes.Length + 4];
                            System.Runtime.InteropServices.Marshal.Copy(info.serial_number, bytes, 0, bytes.Length);
                        } while (bytes[bytes.Length - 1] != 0 || bytes[bytes.Length - 2] != 0 || bytes[bytes.Length - 3] != 0 || bytes[bytes.Length - 4] != 0);
                    var str = Encoding.Unicode.GetString(bytes);
                    // Keeps the text up to and including the first null character; a device
                    // without a serial gets an empty string, since IndexOf gives -1 and
                    // Substring(0, 0).
                    serials[cnt] = str.Substring(0, str.IndexOf('\0') + 1);
                    ++cnt;
                    next = info.next;
                }
                // Freed only after every serial has been copied into managed strings.
                HidApi.NativeMethods.hid_free_enumeration(pDevInfo);
                Array.Sort(serials);

                return cnt;
            }
        }

        public int Open(UInt16 vid, UInt16 pid, string serial = "")
        {
            // The serial is passed as a null-terminated UTF-16 string; an empty serial passes a
            // null pointer instead, which lets hidapi open the first device with that vendor and
            // product id.
            byte[] bytes = Encoding.Unicode.GetBytes(serial + "\0");
            IntPtr ptr = System.Runtime.InteropServices.Marshal.AllocHGlobal(bytes.Length);
            System.Runtime.InteropServices.Marshal.Copy(bytes, 0, ptr, bytes.Length);

            _handle = HidApi.NativeMethods.hid_open(vid, pid, serial == "" ? IntPtr.Zero : ptr);
            // The buffer is needed only during hid_open, so it is freed right after.
            System.Runtime.InteropServices.Marshal.FreeHGlobal(ptr);
            return _handle == IntPtr.Zero ? 1 : 0;
        }

        public void Close()
        {
            if (_handle != IntPtr.Zero)
                HidApi.NativeMethods.hid_close(_handle);
        }

        public int Write(byte[] bytes)
        {
            if (_handle == IntPtr.Zero) return -1;
            if(HidApi.NativeMethods.hid_write(_handle, bytes, (uint)bytes.Length)<=0)
                return -1; 
            return 0;
        }

        public int Read(out byte[] bytes, uint nTimeout)
        {
            bytes = new byte[64];
            if (_handle == IntPtr.Zero) return -1;
            // Reads one report of up to 64 bytes; a timeout, which returns zero bytes, is reported
            // the same as an error.
            if (HidApi.NativeMethods.hid_read_timeout(_handle, bytes, (uint)bytes.Length, (int)nTimeout)  <= 0)
                return -1;
            return 0;
        }
        object _lockList = new object();
    }
}
