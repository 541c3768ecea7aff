/*
 * Plain value structs that carry device addresses, identity, status, error log entries, tilt,
 * battery and heater data. None of them has behaviour, and as structs they are copied on
 * assignment, so changing a copy leaves the source untouched.
 */
namespace TelvoMex
{
    // A device: cluster serial plus the device's address inside the cluster.
    public struct SAddress
    {
        public string sSerial;
        public byte nAddress;
    }

    public struct SDevice
    {
        public byte nAddress;
        public ulong nSerial;
    }

    public struct SDeviceInfo
    {
        public ushort nProtocolVersion;
        public ushort nHardwareVersion;
        public ushort nFirmwareVersion;
        public byte nProductionMonth;
        public byte nProductionYear;
        /// <summary>
        /// Holds the numeric serial, while szMfgSerial holds a text serial.
        /// </summary>
        public ulong nSerial;
        public uint nRevision;
        public ushort nCommandMaxSize;
        public byte nCntDetChannels;
        public byte nCntHeatChannels;
        public byte nFirmwareRevisionFlag;
        public string szMfgSerial;
    }

    public struct SDeviceStatus
    {
        public DeviceStatus status;
        public AssayStatus assayStatus;
        /// <summary>
        /// A ushort of seconds tops out at 65535, which is about 18.2 hours.
        /// </summary>
        public ushort uSecFromStart;
        /// <summary>
        /// 1000 stands for 100 %, and 475 means 47.5 %.
        /// </summary>
        public ushort uPercentComplete; // tenths of a percent
        /// <summary>
        /// 372 stands for 37.2 degrees.
        /// </summary>
        public ushort uTemp;            // tenths of a degree
        public ushort uCntPoints;
        /// <summary>
        /// A bit set of Flag values, for example 0x01 when the cluster changed.
        /// </summary>
        public Flag Flags;
        public byte uPercentBatteryCharge;
        public ushort uLastError;
        public ushort uCntErrors;
        public ushort uPretreatmentStep;
        public ushort uNpressPoint;
    }

    public struct SError
    {
        public uint uTime;
        public ushort uErrorCode;
        public ushort uParams;
    }

    public struct SInclination
    {
        public short Alpha;
        public short Beta;
        public int AccelX;
        public int AccelY;
        public int AccelZ;
    }

    public struct SPowerInfo
    {
        public byte Status;
        public ushort Voltage;
        public short Current;
        public short Temp;
        public ushort CurrentMah;
        public ushort TotalMah;
        public ushort IRes;
        public byte Health;
    }

    public struct SHeaterChannelData
    {
        public short iTempCurrent;
        public short iTempSet;
        public ushort nPWM;
        public ushort nRawAdc;
        /// <summary>
        /// ChannelControl names no members, so this byte holds whatever value is cast into it.
        /// </summary>
        public ChannelControl tempControl;
    }

    public struct SHeaterChannelParam
    {
        public int iP;
        public int iI;
        public int iD;
        public int iIWindow;
        public ushort nILimit;
        public ushort nMaxPWM;
        public int iTempOffset;
        public int iTemp;
    }
}
