/*
 * Queues SendingQueueData commands and later dispatches them to the device API on
 * CoreDesktop.Self.LpMultiThread. Init publishes the instance through the static Self and creates
 * the list, so it must run before Add or Self are used. Callers such as WarningReasonCollector
 * enqueue with Add. HandlePrioritizedData drains the queue through GetData and acts on each entry
 * by its command, addressing the device with a TelvoMex.SAddress built from the entry's uid and
 * nAddress.
 */
using System.Collections.Generic;
using System;

public class PrioritizedSender : IPrioritizedSender
{
    private volatile bool myFlag = false;
    private static PrioritizedSender self;
    public static PrioritizedSender Self { get { return self; } }
    private volatile List<SendingQueueData> queueList;
    private bool cleared;
    public void Init()
    {
        self = this;
        queueList = new List<SendingQueueData>();
        cleared = true;
    }
    public void Add(SendingQueueData data) {
        queueList.Add(data);
    }
    /// <summary>
    /// Snapshots the queued items into a new array in insertion order, then empties the list, so
    /// each drained item is handled by only one call.
    /// </summary>
    public SendingQueueData[] GetData()
    {
        cleared = true;
        SendingQueueData[] sqd = new SendingQueueData[queueList.Count];
        queueList.CopyTo(sqd);
        queueList.Clear();
        return sqd;
    }
    public void HandlePrioritizedData() {
        SendingQueueData[] data = GetData();
        CoreDesktop cd = CoreDesktop.Self;
        if (data.Length > 0)
        {
            foreach (SendingQueueData qd in data)
            {
                switch (qd.command)
                {
                    case SendingQueueData.SendingCommand.ConfirmBT:
                        // For ConfirmBT, cnt picks the answer: 0 sends Proceed, 1 sends Refuse,
                        // and any other value sends nothing; the reason returned through the out
                        // parameter is not used.
                        if (qd.cnt == 0)
                        {
                            UnityEngine.Debug.Log("::preparing ConfirmType.Proceed");
                            TelvoMex.SAddress my_sAddress = new TelvoMex.SAddress { sSerial = qd.uid, nAddress = qd.nAddress };
                            short reason;
                            cd.LpMultiThread.Confirm(my_sAddress, TelvoMex.ConfirmType.Proceed, out reason);
                        } else if (qd.cnt == 1)
                        {
                            UnityEngine.Debug.Log("::preparing ConfirmType.Refuse");
                            TelvoMex.SAddress my_sAddress = new TelvoMex.SAddress { sSerial = qd.uid, nAddress = qd.nAddress };
                            short reason;
                            cd.LpMultiThread.Confirm(my_sAddress, TelvoMex.ConfirmType.Refuse, out reason);
                        }
                        break;
                    case SendingQueueData.SendingCommand.StopBT:
                        TelvoMex.SAddress my_sAddress2 = new TelvoMex.SAddress { sSerial = qd.uid, nAddress = qd.nAddress };
                        cd.LpMultiThread.Stop(my_sAddress2);
                        break;
                    case SendingQueueData.SendingCommand.GetWarningBT:
                        // Here uid and nAddress form the device address, while element_uid is the
                        // key under which the collector stores the reason.
                        cd.WarningReasonManager.CollectData(qd.element_uid, qd.uid, qd.nAddress);
                        break;
                    case SendingQueueData.SendingCommand.SetAssayStatusBT:
                        cd.LpMultiThread.SetAssayStatus(new TelvoMex.SAddress { sSerial = qd.uid, nAddress = qd.nAddress }, TelvoMex.AssayStatus.Ready);
                        break;
                    case SendingQueueData.SendingCommand.ResetErrorsBT:
                        cd.LpMultiThread.ResetErrors(new TelvoMex.SAddress { sSerial = qd.uid, nAddress = qd.nAddress });
                        break;
                    case SendingQueueData.SendingCommand.WriteToDeviceIphoneBT:
                        WriteNVMData(qd, cd);
                        break;
                    // InitTestBT first resets errors, then sets the status to Ready, then calls
                    // Start with the entry's time and temperature. Only a Success result marks the
                    // element unfinished, sets previousNumPoints to -1, saves the test start and
                    // writes NVM info; any other result is only logged.
                    case SendingQueueData.SendingCommand.InitTestBT:
                        TelvoMex.S_Result rest;
                        cd.LpMultiThread.ResetErrors(new TelvoMex.SAddress { sSerial = qd.uid, nAddress = qd.nAddress });
                        cd.LpMultiThread.SetAssayStatus(new TelvoMex.SAddress { sSerial = qd.uid, nAddress = qd.nAddress }, TelvoMex.AssayStatus.Ready);
                        rest = cd.LpMultiThread.Start(new TelvoMex.SAddress { sSerial = qd.uid, nAddress = qd.nAddress }, qd.time, qd.temperature);
                        if (rest == TelvoMex.S_Result.Success)
                        {
                            qd.el.isFinished = false;
                            qd.el.previousNumPoints = -1;
                            cd.TestStartedSaveResults(qd.el);
                            WriteNVMData(qd, cd);
                        } else
                            UnityEngine.Debug.Log(ErrorLogger.GetTimestamp() + " Cant start test. Do something! " + rest);
                        break;
                }
            }
        }
    }

    /// <summary>
    /// Writes the current test's cartridge ID, its Unix start time cast to uint and its preset code
    /// as NVM_INFO, with Channels set to four zero bytes. Nothing is written when the test has no
    /// preset, but qd.el and its CurTest must not be null.
    /// </summary>
    private void WriteNVMData(SendingQueueData qd, CoreDesktop cd)
    {
        if (qd.el.CurTest.preset != null)
        {
            TelvoMex.SNvmInfo newNvm = new TelvoMex.SNvmInfo();
            newNvm.ID = qd.el.CurTest.cartridgeID;
            newNvm.TimeUTC = (uint)qd.el.CurTest.timeDateUnix;
            newNvm.QrCode = qd.el.CurTest.preset.code;
            byte[] tempArray = new byte[4];
            newNvm.Channels = tempArray;
            cd.LpMultiThread.WriteNvm(new TelvoMex.SAddress { sSerial = qd.uid, nAddress = qd.nAddress }, TelvoMex.NvmType.NVM_INFO, newNvm);
        }
    }
}
