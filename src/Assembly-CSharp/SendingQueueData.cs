// One queued device command (desktop: PrioritizedSender; phone: CoreDesktop.queueList).
public class SendingQueueData
{
    /// <summary>
    /// Each value is mapped by the phone pump to one CoreMobile call.
    /// </summary>
    public enum SendingCommand
    {
        GetEnumerateBT,
        GetWarningBT,
        ConfirmBT,
        ResetErrorsBT,
        StopBT,
        InitTestBT,
        SetAssayStatusBT,
        GetDeviceStatusBT,
        ReadFromDeviceBT,
        WriteToDeviceIphoneBT,
        GetDeviceInfoBT,
        GetPointsBT
    }

    public string uid;
    public byte nAddress;
    public SendingCommand command;
    /// <summary>
    /// cnt is shared: for ConfirmBT 1 means refuse and anything else proceed; for GetPointsBT it is
    /// the point count.
    /// </summary>
    public int cnt;
    /// <summary>
    /// Start offset for GetPointsBT and WriteToDeviceIphoneBT.
    /// </summary>
    public int from;
    public byte[] bytes;
    public int time;
    public int temperature;
    public GadgetElement el;
    public string element_uid;
}
