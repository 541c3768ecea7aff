// Stand-in for UnityEngine.AndroidJavaClass / AndroidJavaObject: the Java plug-in com.BriraVel.Telvomex.CylafenPlugin,
// answered by the device stand-in (its first cluster is the phone's one USB device); packets travel as uppercase hex.
using System;
using System.Collections.Generic;
using System.Text;

namespace UnityEngine
{
    public class AndroidJavaObject : IDisposable
    {
        const string Plugin = "com.BriraVel.Telvomex.CylafenPlugin";
        static readonly object usb = new object();
        static string serial;
        static IntPtr dev;
        readonly string className;

        protected AndroidJavaObject(string className)
        {
            this.className = className;
        }

        public void CallStatic(string methodName, params object[] args)
        {
            Invoke(methodName, args);
        }

        public ReturnType CallStatic<ReturnType>(string methodName, params object[] args)
        {
            return (ReturnType)Invoke(methodName, args);
        }

        /// <summary>
        /// Releases nothing here; Unity's Dispose frees the object's Java reference.
        /// </summary>
        public void Dispose()
        {
        }

        object Invoke(string method, object[] args)
        {
            // Errors come as a plain Exception named after the Java error, where Unity throws
            // AndroidJavaException. An unknown class fails only at the first call, not in the
            // AndroidJavaClass constructor as in Unity.
            if (className != Plugin)
                throw new Exception("java.lang.ClassNotFoundException: " + className);
            lock (usb)
            {
                switch (method)
                {
                    case "InitScanPermissions":
                    case "PleaseEnableGPS":
                        return null;
                    case "initUsbDevice":
                    case "InitList":
                        Attach();
                        return serial ?? "";
                    case "Write":
                        DeviceLink.Write(dev, FromHex((string)args[0]));
                        return "";
                    case "Read":
                        byte[] packet = dev == IntPtr.Zero ? null : DeviceLink.Read(dev, int.Parse((string)args[0]));
                        return packet == null ? "" : ToHex(packet);
                }
            }
            throw new Exception("java.lang.NoSuchMethodError: " + method);
        }

        // Opens the first cluster present, keeping the one already open while it is there.
        static void Attach()
        {
            List<string> clusters = DeviceLink.Clusters();
            if (serial != null && clusters.Contains(serial))
                return;
            DeviceLink.Close(dev);
            serial = clusters.Count > 0 ? clusters[0] : null;
            dev = serial != null ? DeviceLink.Open(serial) : IntPtr.Zero;
        }

        static string ToHex(byte[] bytes)
        {
            var sb = new StringBuilder();
            foreach (byte b in bytes)
                sb.Append(b.ToString("X2"));
            return sb.ToString();
        }

        static byte[] FromHex(string hex)
        {
            var bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
                bytes[i] = Convert.ToByte(hex.Substring(2 * i, 2), 16);
            return bytes;
        }
    }

    public class AndroidJavaClass : AndroidJavaObject
    {
        public AndroidJavaClass(string className) : base(className)
        {
        }
    }
}
