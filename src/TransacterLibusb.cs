/*
 * Implements the same device transport over libusb, using bulk transfers instead of HID reports.
 * List does the real work: it closes the handles from any earlier listing, then opens each device
 * matching the vendor and product id, claims interface 0 and reads a serial string, keeping
 * handles and serials in parallel arrays. Open only selects one of those already-open handles, so
 * List must run first, and Close leaves handles open until the next List. Transfers use endpoint 1
 * in 64-byte packets.
 */
using TelvoMex.Scripts.Handlers.DataTransmitting;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using UnityEngine;

namespace TelvoMex
{
    public class TransacterLibusb : ITransacter
    {
        IntPtr _cntx;
        int _cntDevices;
        IntPtr _handle;
        /// <summary>
        /// Parallel to _serials; only the first _cntDevices entries are valid.
        /// </summary>
        IntPtr[] _handles;
        string[] _serials;
        public int Init()
        {
            int code = LibUsb.NativeMethods.libusb_init(out _cntx);
            // Blocks the caller for two seconds after initialisation.
            Thread.Sleep(2000);
            return code;
        }
        public void Exit()
        {
            LibUsb.NativeMethods.libusb_exit(_cntx);
        }

        public int List(UInt16 vid, UInt16 pid, out string[] serials)
        {
            // Earlier handles are released and closed, so a handle chosen by a previous Open is no
            // longer usable after a new List.
            for (int i = 0; i < _cntDevices; i++)
            {
                LibUsb.NativeMethods.libusb_release_interface(_handles[i], 0);
                LibUsb.NativeMethods.libusb_close(_handles[i]);
            }
            _cntDevices = 0;
            _handles = new IntPtr[0];
            _serials = new string[0];
            IntPtr pDev;
            int cntDevz = LibUsb.NativeMethods.libusb_get_device_list(_cntx, out pDev);
            IntPtr[] devices = new IntPtr[cntDevz];
            Marshal.Copy(pDev, devices, 0, cntDevz);
            for (int i = 0; i < cntDevz; i++)
            {
                LibUsb.DeviceDescriptor desc = new LibUsb.DeviceDescriptor();
                int code = 0;
                code = LibUsb.NativeMethods.libusb_get_device_descriptor(devices[i], ref desc);
                // A device whose descriptor cannot be read is skipped.
                if (code == 0 && desc.idVendor == vid && desc.idProduct == pid)
                {
                    // Slots are grown before opening; when opening or claiming fails, _cntDevices
                    // is not advanced and the next match reuses the slot.
                    Array.Resize(ref _handles, _cntDevices + 1);
                    Array.Resize(ref _serials, _cntDevices + 1);
                    code = LibUsb.NativeMethods.libusb_open(devices[i], out _handles[_cntDevices]);
                    if (code == 0)
                    {
                        code = LibUsb.NativeMethods.libusb_claim_interface(_handles[_cntDevices],0);
                        if (code != 0)
                        {
                            LibUsb.NativeMethods.libusb_close(_handles[_cntDevices]);
                            continue;
                        }
                        StringBuilder sb = new StringBuilder();
                        // Pre-sizes the builder to 510 characters so it can serve as the receive
                        // buffer.
                        sb.Length = 1024/2-2;
                        // Reads string descriptor index 3 as ASCII; a negative code is an error,
                        // otherwise the code is the string length.
                        code = LibUsb.NativeMethods.libusb_get_string_descriptor_ascii(_handles[_cntDevices], 3, sb, sb.Length);
                        if (code < 0)
                        {
                            LibUsb.NativeMethods.libusb_release_interface(_handles[_cntDevices], 0);
                            LibUsb.NativeMethods.libusb_close(_handles[_cntDevices]);
                            continue;
                        }
                        // Takes the last code characters of the builder, e.g. a code of 8 keeps
                        // characters 502 to 509.
                        _serials[_cntDevices] = sb.ToString().Substring(sb.Length - code, code);
                        ++_cntDevices;
                    }
                }
            }

            // Trims _serials to the devices actually kept; the array returned is the same one this
            // object holds.
            Array.Resize(ref _serials, _cntDevices);
            serials = _serials;
            // Frees the list without unreferencing the devices, whose handles stay open.
            LibUsb.NativeMethods.libusb_free_device_list(pDev, 0);
            return _cntDevices;
        }

        public int Open(UInt16 vid, UInt16 pid, string serial = "")
        {
            // vid and pid are not used here; only devices found by the last List can be chosen,
            // and an empty serial picks the first.
            if (_cntDevices == 0) return 1;
            if(serial =="")
            {
                _handle = _handles[0];
                return 0;
            }    
            for (int i=0; i< _cntDevices; i++)
                if (_serials[i] == serial)
                {
                    _handle = _handles[i];
                    return 0;
                }
            return 1;
        }

        public void Close()
        {
        }

        public int Write(byte[] bytes)
        {
            byte[] p = new byte[64];
            // Skips the first byte of the caller's buffer, which must hold at least 65 bytes, and
            // sends the next 64 as one packet.
            Array.Copy(bytes, 1, p, 0, 64);

            int transferred = 0;
            // Endpoint 0x01 is OUT endpoint 1 with a 1200 ms timeout; the libusb code is returned,
            // 0 on success, and the transferred count is not checked.
            int n = LibUsb.NativeMethods.libusb_bulk_transfer(_handle, 0x01, p, 64, ref transferred, 1200);
            return (int)n;
        }

        public int Read(out byte[] bytes, uint nTimeout)
        {

            bytes = new byte[64];
            int transferred = 0;
            // 0x80 | 0x01 addresses IN endpoint 1; nTimeout is in milliseconds, and the return
            // value is the libusb code, not the byte count.
            int n = LibUsb.NativeMethods.libusb_bulk_transfer(_handle, 0x80 | 0x01, bytes, 64, ref transferred, nTimeout);
            return (int)n;
        }
    }
}
