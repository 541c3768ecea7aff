/*
 * Moves queued device commands to the phone connection. Init must run first to supply the
 * CoreDesktop whose queueList is drained and the CoreMobile that sends. Each CheckQueue call sends
 * at most one command: it returns when CoreMobile is missing or not free or the queue is empty or
 * null. Otherwise it takes the head entry and turns it into the matching CoreMobile call at that
 * device's address, so commands go out in queue order.
 */
using TelvoMex;

// The phone's command pump: sends the first queued command to the device when CoreMobile is free.
public class QueueMobileManager
{
    private CoreDesktop cd;
    private CoreMobile lpad;

    public void Init(CoreDesktop core, CoreMobile mobile)
    {
        cd = core;
        lpad = mobile;
    }

    public void CheckQueue()
    {
        if (lpad == null || !lpad.isFree || cd.queueList == null || cd.queueList.Count == 0)
            return;

        SendingQueueData data = cd.queueList[0];
        // The entry is removed before the call, so a later CheckQueue never sends it again.
        cd.queueList.RemoveAt(0);
        // The device is addressed by the entry's uid as serial and its bus address.
        SAddress adr = new SAddress { sSerial = data.uid, nAddress = data.nAddress };
        switch (data.command)
        {
            case SendingQueueData.SendingCommand.GetEnumerateBT:
                lpad.GetEnumerateBT(adr);
                break;
            case SendingQueueData.SendingCommand.GetWarningBT:
                // A warning query goes out as a confirm that asks for the reason.
                lpad.ConfirmBT(adr, ConfirmType.GetReason);
                break;
            case SendingQueueData.SendingCommand.ConfirmBT:
                // cnt 1 refuses; any other value, 0 included, proceeds.
                lpad.ConfirmBT(adr, data.cnt == 1 ? ConfirmType.Refuse : ConfirmType.Proceed);
                break;
            case SendingQueueData.SendingCommand.ResetErrorsBT:
                lpad.ResetErrorsBT(adr);
                break;
            case SendingQueueData.SendingCommand.StopBT:
                lpad.StopBT(adr);
                break;
            case SendingQueueData.SendingCommand.InitTestBT:
                lpad.InitTestBT(adr, data.time, data.temperature);
                break;
            case SendingQueueData.SendingCommand.SetAssayStatusBT:
                // The queued status is fixed at Ready.
                lpad.SetAssayStatusBT(adr, AssayStatus.Ready);
                break;
            case SendingQueueData.SendingCommand.GetDeviceStatusBT:
                lpad.GetDeviceStatusBT(adr);
                break;
            case SendingQueueData.SendingCommand.ReadFromDeviceBT:
                // Records on CoreDesktop which element the read is for before the request goes
                // out.
                cd.currentElemToRead = data.el;
                lpad.ReadDeviceDataBT(adr);
                break;
            case SendingQueueData.SendingCommand.WriteToDeviceIphoneBT:
                lpad.WriteDeviceDataIphoneBT(adr, data.from, data.bytes);
                break;
            case SendingQueueData.SendingCommand.GetDeviceInfoBT:
                lpad.GetDeviceInfoBT(adr);
                break;
            case SendingQueueData.SendingCommand.GetPointsBT:
                // The third argument is fixed at 0; from and cnt come from the entry.
                lpad.GetPointsBT(adr, data.from, 0, data.cnt);
                break;
        }
    }
}
