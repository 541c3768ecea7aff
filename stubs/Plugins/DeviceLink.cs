// Stand-in helper (for the BLE plug-in and AndroidJavaClass stand-ins): the path to the device stand-in through its hidapi calls.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

internal static class DeviceLink
{
    const ushort Vid = 0x1209, Pid = 0xB151;
    const int Packet = 64, Header = 7;

    [StructLayout(LayoutKind.Sequential)]
    struct HidDeviceInfo
    {
        public IntPtr path;
        public ushort vendor_id, product_id;
        public IntPtr serial_number;
        public ushort release_number;
        public IntPtr manufacturer_string, product_string;
        public ushort usage_page, usage;
        public int interface_number;
        public IntPtr next;
    }

    [DllImport("hidapi")] static extern IntPtr hid_enumerate(ushort vid, ushort pid);
    [DllImport("hidapi")] static extern void hid_free_enumeration(IntPtr devs);
    [DllImport("hidapi")] static extern IntPtr hid_open(ushort vid, ushort pid, byte[] serial);
    [DllImport("hidapi")] static extern void hid_close(IntPtr dev);
    [DllImport("hidapi")] static extern int hid_write(IntPtr dev, byte[] data, UIntPtr length);
    [DllImport("hidapi")] static extern int hid_read_timeout(IntPtr dev, [Out] byte[] data, UIntPtr length, int milliseconds);

    // Serials of the clusters present now (serial_number is UTF-16, as TransacterHidapi reads it).
    public static List<string> Clusters()
    {
        var serials = new List<string>();
        IntPtr list = hid_enumerate(Vid, Pid);
        for (IntPtr p = list; p != IntPtr.Zero;)
        {
            var info = (HidDeviceInfo)Marshal.PtrToStructure(p, typeof(HidDeviceInfo));
            serials.Add(Marshal.PtrToStringUni(info.serial_number));
            p = info.next;
        }
        hid_free_enumeration(list);
        return serials;
    }

    public static IntPtr Open(string serial)
    {
        return hid_open(Vid, Pid, Encoding.Unicode.GetBytes(serial + "\0"));
    }

    public static void Close(IntPtr dev)
    {
        if (dev != IntPtr.Zero)
            hid_close(dev);
    }

    // Sends one request packet (without the report id); false when the cluster is gone.
    public static bool Write(IntPtr dev, byte[] packet)
    {
        var report = new byte[1 + Packet];
        Array.Copy(packet, 0, report, 1, Math.Min(packet.Length, Packet));
        return hid_write(dev, report, (UIntPtr)report.Length) > 0;
    }

    // One reply packet, or null when none came within ms.
    public static byte[] Read(IntPtr dev, int ms)
    {
        var packet = new byte[Packet];
        return hid_read_timeout(dev, packet, (UIntPtr)Packet, ms) > 0 ? packet : null;
    }

    // The whole reply to a request as one frame: the first packet's header, then all the data
    // (at most maxData bytes); null when the cluster is gone, empty when no reply is due yet.
    public static byte[] Transact(IntPtr dev, byte[] packet, int maxData)
    {
        if (!Write(dev, packet))
            return null;
        byte[] first = Read(dev, 0);
        if (first == null)
            return new byte[0];
        int total = first[2] | first[3] << 8, got = first[4];
        var data = new byte[Math.Max(total, got)];
        Array.Copy(first, Header, data, 0, got);
        for (byte[] p; got < total && (p = Read(dev, 100)) != null; got += p[4])
            Array.Copy(p, Header, data, got, Math.Min(p[4], total - got));
        int n = Math.Min(total, maxData);
        var frame = new byte[Header + n];
        Array.Copy(first, frame, Header);
        frame[4] = (byte)n;
        Array.Copy(data, 0, frame, Header, n);
        return frame;
    }
}
