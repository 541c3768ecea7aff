using System;
using System.Text;

namespace TelvoMex
{
    // The test record kept in the device's NVM (80 bytes):
    // [0,16) ID ASCII NUL padded, [16,20) TimeUTC LE, [20,36) QrCode ASCII, [36,40) Channels, [40,80) zero.
    public class SNvmInfo
    {
        public const int Size = 80;

        public string ID;
        public uint TimeUTC;
        public string QrCode;
        public byte[] Channels = new byte[4];

        public byte[] Serialize()
        {
            var data = new byte[Size];
            PutAscii(data, 0, ID, 16);
            BitConverter.GetBytes(TimeUTC).CopyTo(data, 16);
            PutAscii(data, 20, QrCode, 16);
            if (Channels != null)
                Array.Copy(Channels, 0, data, 36, Math.Min(4, Channels.Length));
            return data;
        }

        // Short data reads as zero-padded; empty data leaves the fields as they are.
        public void Deserialize(byte[] data)
        {
            if (data == null || data.Length == 0)
                return;

            var buf = new byte[Size];
            Array.Copy(data, buf, Math.Min(Size, data.Length));
            ID = Encoding.ASCII.GetString(buf, 0, 16).TrimEnd('\0');
            TimeUTC = BitConverter.ToUInt32(buf, 16);
            QrCode = Encoding.ASCII.GetString(buf, 20, 16).TrimEnd('\0');
            Channels = new byte[4];
            Array.Copy(buf, 36, Channels, 0, 4);
        }

        internal static void PutAscii(byte[] data, int at, string s, int max)
        {
            if (string.IsNullOrEmpty(s))
                return;
            byte[] bytes = Encoding.ASCII.GetBytes(s);
            Array.Copy(bytes, 0, data, at, Math.Min(max, bytes.Length));
        }
    }

    // The assay area: [28,32) result (4 ASCII), [32,52) sample id (20 ASCII); the rest is unused here.
    public struct SAssayInfo
    {
        public string Result;
        public string SampleId;

        public byte[] Serialize()
        {
            var data = new byte[52];
            SNvmInfo.PutAscii(data, 28, Result, 4);
            SNvmInfo.PutAscii(data, 32, SampleId, 20);
            return data;
        }
    }
}
