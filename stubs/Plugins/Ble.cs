// Stand-in for the Bluetooth LE plug-in (BluetoothLEHardwareInterface, FoundDeviceListScript, DeviceObject):
// each cluster of the device stand-in is a peripheral "Telvomex <serial>"; a write goes to the cluster and its
// whole reply comes back in one notification of the subscribed characteristic, on the main thread.
using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;

/// <summary>
/// Lets the app scan, connect, subscribe and write as a BLE central, while every answer comes from
/// DeviceLink and reaches the callbacks through Player.Post. Unlike the native plug-in, nothing
/// goes over the air. The RSSI given to the advertising callback is a fixed -60 with empty
/// advertising data, Initialize never calls its error callback, and WriteCharacteristic blocks its
/// caller until the cluster has replied.
/// </summary>
public class DeviceObject
{
    public string Address;
    public string Name;

    public DeviceObject(string address, string name)
    {
        Address = address;
        Name = name;
    }
}

public class FoundDeviceListScript
{
    public static List<DeviceObject> DeviceAddressList;
    public static DeviceObject selectedDevice;
}

public class BluetoothDeviceScript
{
}

public static class BluetoothLEHardwareInterface
{
    const string Service = "9ad00001-ff26-11eb-9a03-0242ac130003";
    const string WriteChar = "9ad00002-ff26-11eb-9a03-0242ac130003";
    const string NotifyChar = "9ad00003-ff26-11eb-9a03-0242ac130003";
    const int MaxNotifyData = 244 - 7;

    class Peripheral
    {
        public string serial;
        public IntPtr dev;
        public Action<string> disconnectAction;
        public Action<string, byte[]> notify;
    }

    static bool scanning;
    static int scans;
    static readonly Dictionary<string, string> found = new Dictionary<string, string>();
    static readonly Dictionary<string, Peripheral> connected = new Dictionary<string, Peripheral>();

    // A stable MAC-like address from the cluster serial.
    static string AddressOf(string serial)
    {
        uint h = 2166136261;
        foreach (char c in serial)
            h = (h ^ c) * 16777619;
        return string.Format("C0:{0:X2}:{1:X2}:{2:X2}:{3:X2}:{4:X2}", serial.Length, h >> 24, (h >> 16) & 255, (h >> 8) & 255, h & 255);
    }

    static bool Same(string a, string b)
    {
        return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    }

    public static BluetoothDeviceScript Initialize(bool asCentral, bool asPeripheral, Action action, Action<string> errorAction)
    {
        Player.Post(() => action?.Invoke());
        return new BluetoothDeviceScript();
    }

    public static void DeInitialize(Action action)
    {
        scanning = false;
        foreach (var p in connected.Values)
            DeviceLink.Close(p.dev);
        connected.Clear();
        Player.Post(() => action?.Invoke());
    }

    public static void ScanForPeripheralsWithServices(string[] serviceUUIDs, Action<string, string> action, Action<string, string, int, byte[]> actionAdvertisingInfo = null, bool rssiOnly = false, bool clearPeripheralList = true, int recordType = 255)
    {
        scanning = true;
        if (serviceUUIDs != null && serviceUUIDs.Length > 0 && !Array.Exists(serviceUUIDs, s => Same(s, Service)))
            return;
        int scan = ++scans;
        // Until StopScan (or the next scan), each cluster is reported when it appears, also when it comes back.
        new Thread(() =>
        {
            var seen = new List<string>();
            while (scanning && scan == scans)
            {
                List<string> now = DeviceLink.Clusters();
                foreach (string serial in now.FindAll(s => !seen.Contains(s)))
                {
                    string address = AddressOf(serial), name = "Telvomex " + serial;
                    Player.Post(() =>
                    {
                        if (!scanning || scan != scans)
                            return;
                        found[address] = serial;
                        if (!rssiOnly)
                            action?.Invoke(address, name);
                        actionAdvertisingInfo?.Invoke(address, name, -60, new byte[0]);
                    });
                }
                seen = now;
                Thread.Sleep(300);
            }
        }) { IsBackground = true }.Start();
    }

    public static void StopScan()
    {
        scanning = false;
    }

    public static void ConnectToPeripheral(string name, Action<string> connectAction, Action<string, string> serviceAction, Action<string, string, string> characteristicAction, Action<string> disconnectAction = null)
    {
        if (connected.ContainsKey(name) || !found.TryGetValue(name, out string serial))
            return;
        IntPtr dev = DeviceLink.Open(serial);
        if (dev == IntPtr.Zero)
            return;
        connected[name] = new Peripheral { serial = serial, dev = dev, disconnectAction = disconnectAction };
        Player.Post(() =>
        {
            connectAction?.Invoke(name);
            serviceAction?.Invoke(name, Service);
            characteristicAction?.Invoke(name, Service, WriteChar);
            characteristicAction?.Invoke(name, Service, NotifyChar);
        });
    }

    public static void DisconnectPeripheral(string name, Action<string> action)
    {
        if (!connected.TryGetValue(name, out Peripheral p))
            return;
        Drop(name, p);
        Player.Post(() =>
        {
            action?.Invoke(name);
            if (p.disconnectAction != action)
                p.disconnectAction?.Invoke(name);
        });
    }

    static void Drop(string name, Peripheral p)
    {
        DeviceLink.Close(p.dev);
        connected.Remove(name);
    }

    public static void SubscribeCharacteristic(string name, string service, string characteristic, Action<string> notificationAction, Action<string, byte[]> action)
    {
        if (!connected.TryGetValue(name, out Peripheral p) || !Same(characteristic, NotifyChar))
            return;
        p.notify = action;
        Player.Post(() => notificationAction?.Invoke(characteristic));
    }

    // The written bytes are one request packet of the HID protocol (header of 7 bytes, then data).
    public static void WriteCharacteristic(string name, string service, string characteristic, byte[] data, int length, bool withResponse, Action<string> action)
    {
        if (!connected.TryGetValue(name, out Peripheral p) || !Same(characteristic, WriteChar) || data == null)
            return;
        var packet = new byte[Math.Min(length, data.Length)];
        Array.Copy(data, packet, packet.Length);
        byte[] reply = DeviceLink.Transact(p.dev, packet, MaxNotifyData);
        if (reply == null)
        {
            Drop(name, p);
            Player.Post(() => p.disconnectAction?.Invoke(name));
            return;
        }
        Player.Post(() =>
        {
            action?.Invoke(characteristic);
            if (reply.Length > 0)
                p.notify?.Invoke(NotifyChar, reply);
        });
    }
}
