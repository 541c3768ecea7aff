/*
 * Declares the Bluetooth command set for a device, where each command is addressed by an SAddress.
 * It covers info, status and enumeration reads, point reads by row and count, test setup with time
 * and temperature, assay status, display settings, error reset, stop, and raw writes starting at
 * an offset. GetClusters returns a count and fills serials through an out parameter. The
 * TransacterBluetooth property can be both set and read.
 */
using TelvoMex;

public interface ICoreMobile
{
    TransacterBluetooth Transacter { set; get; }
    void ConfirmBT(SAddress adr, ConfirmType ct);
    int GetClusters(out string[] serials);
    void GetDeviceInfoBT(SAddress adr);
    void GetDeviceStatusBT(SAddress adr);
    void GetEnumerateBT(SAddress adr);
 
    void GetPointsBT(SAddress adr, int from, int row, int cnt);
    void GetPointsRemainsBT(SAddress adr, int row, int cnt);
    void InitTestBT(SAddress adr, int secTime, int temperature);
    void ReadDeviceDataBT(SAddress adr);
    void ResetErrorsBT(SAddress adr);
    void SetAssayStatusBT(SAddress adr, AssayStatus stat);
    void SetDisplayedDataBT(SAddress adr, DisplayType dt, byte nPingTime, ushort nLineNumber, byte nVolume, byte nDuration);
    void SetPointCounterBG(SAddress adr, int row, int counter);
    void StopBT(SAddress adr);
    void SubscribeChar();
    void WriteDeviceDataIphoneBT(SAddress adr, int from, byte[] bytes);
}
