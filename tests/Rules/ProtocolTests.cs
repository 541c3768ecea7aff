/*
 * Exercises a device connection, the lp object returned by Device.Open, on the default transport,
 * on libusb and on the Java plug-in. Device.At builds an address from a cluster serial and a
 * device number, and Device.Until polls a condition. Tests that change the device text with
 * Device.Describe restore Device.Text in finally, so later tests see the same devices. The last
 * test puts a TelvoMexMultiThread into CoreDesktop through reflection and takes it out again
 * afterwards.
 */
using System.Linq;
using System.Reflection;
using TelvoMex;
using Xunit;

// The packet protocol of TelvoMexMobile against the device stand-in (each transport, the remaining calls, the error replies).
public class ProtocolTests
{
    /// <summary>
    /// Each case gives the byte Raw returns: 0x0A for a wrong address, 0x05 for an unknown command,
    /// 1 when the cluster cannot be reached.
    /// </summary>
    [Theory]
    [InlineData("UNIT1", 9, 0x03, 0x0A)]     // wrong address
    [InlineData("UNIT1", 0, 0x77, 0x05)]     // unknown command
    [InlineData("NOSUCH", 0, 0x03, 1)]       // no such cluster: transport failure
    public void ErrorRepliesGiveTheErrorByte(string cluster, byte address, byte command, int expected)
    {
        var lp = Device.Open();
        Assert.Equal(expected, Device.Raw(lp, Device.At(cluster, address), command));
    }

    [Fact]
    public void ChangedClusterRefusesUntilEnumerated()
    {
        var lp = Device.Open();
        var adr = Device.At("UNIT2", 3);
        // The first read succeeds; device 4 is then added to the end of the text, which Enumerate
        // below shows under UNIT2.
        Assert.Equal(Result.OK, lp.GetDeviceInfo(adr, out _));
        Device.Describe(Device.Text + "device 4 00C0FFEE00000004 MXU00004 305 310 64 ready\n");
        try
        {
            // GetClusters runs in each poll so the change is picked up; its check only lets the
            // condition go on to GetDeviceInfo, which must report ClusterChanged.
            Device.Until(() => lp.GetClusters(out _) >= 0 && lp.GetDeviceInfo(adr, out _) == Result.ClusterChanged);
            // Enumerate lists devices 3 and 4 and clears the changed state, so GetDeviceInfo works
            // again.
            Assert.Equal(Result.OK, lp.Enumerate(adr, out var devices, out var count));
            Assert.Equal(new byte[] { 3, 4 }, devices.Select(d => d.nAddress).ToArray());
            Assert.Equal(Result.OK, lp.GetDeviceInfo(adr, out var info));
            Assert.Equal("MXU00003", info.szMfgSerial.TrimEnd('\0'));
        }
        finally
        {
            // Opening again after restoring the text leaves the connection as the other tests
            // expect.
            Device.Describe(Device.Text);
            Device.Open();
        }
    }

    [Fact]
    public void StartedTestMeasuresAllPointsInMultiPacketReplies()
    {
        var lp = Device.Open();
        var adr = Device.At("UNIT1", 0);
        // Device 0 of UNIT1 must run until Finished and then report 50 points.
        Assert.Equal(S_Result.Success, lp.Start(adr, 1500, 6500));
        Device.Until(() => lp.GetDeviceStatus(adr, out var s) == Result.OK && s.status == DeviceStatus.Finished);
        lp.GetDeviceStatus(adr, out var ds);
        Assert.Equal(50, ds.uCntPoints);
        // Asking for all 50 points at once takes a reply of more than one packet.
        Assert.Equal(GP_Result.Success, lp.GetPoints(adr, 0, 0, 50, out var points, out var count));
        Assert.Equal(50, count);
        Assert.InRange(points[0, 0], 990, 1010);
        Assert.InRange(points[49, 0], 8900, 9010);
        Assert.InRange(points[49, 2], 1230, 1238);
        // With the point counter at 40, GetPointsRemains returns the last 10 points, whose first
        // equals point 40; 65535 is the largest count it may return.
        lp.SetPointCounter(adr, 0, 40);
        Assert.Equal(GP_Result.Success, lp.GetPointsRemains(adr, 0, 65535, out var rest, out var restCount));
        Assert.Equal(10, restCount);
        Assert.Equal(points[40, 0], rest[0, 0]);
    }

    [Fact]
    public void LibusbReachesTheSameDevices()
    {
        var lp = Device.Open(new TransacterLibusb());
        // Through libusb, GetClusters returns the count of serials it lists.
        Assert.Equal(2, lp.GetClusters(out var serials));
        Assert.Equal(new[] { "UNIT1", "UNIT2" }, serials);
        Assert.Equal(Result.OK, lp.GetDeviceInfo(Device.At("UNIT1", 1), out var info));
        Assert.Equal("MXU00002", info.szMfgSerial.TrimEnd('\0'));
        Assert.Equal(0x00C0FFEE00000002UL, info.nSerial);
        Assert.Equal(120u, info.nRevision);
        // A cluster without a serial number string is left out of the list, not the listing aborted.
        Device.Describe(Device.Text + "cluster\ndevice 0 00C0FFEE00000009 MXU00009 305 310 64 ready\n");
        try
        {
            Assert.Equal(2, lp.GetClusters(out serials));
            Assert.Equal(new[] { "UNIT1", "UNIT2" }, serials);
        }
        finally
        {
            Device.Describe(Device.Text);
        }
    }

    [Fact]
    public void JavaPluginReachesTheSameDevices()
    {
        var lp = Device.Open(new TransacterJava());
        // Through the Java plug-in the expected return is 0, with only UNIT1 listed.
        Assert.Equal(0, lp.GetClusters(out var serials));
        Assert.Equal(new[] { "UNIT1" }, serials);
        Assert.Equal(Result.OK, lp.Enumerate(Device.At("UNIT1", 0), out var devices, out var count));
        Assert.Equal(0x00C0FFEE00000002UL, devices[1].nSerial);
        Assert.Equal(Result.OK, lp.GetDeviceInfo(Device.At("UNIT1", 1), out var info));
        Assert.Equal("MXU00002", info.szMfgSerial.TrimEnd('\0'));
    }

    [Fact]
    public void RemainingCallsReadBackWhatTheyWrite()
    {
        var lp = Device.Open();
        var adr = Device.At("UNIT1", 1);
        // The assay result and sample id written must read back the same.
        Assert.Equal(WA_Result.OK, lp.WriteAssay(adr, new SAssayInfo { Result = "POS", SampleId = "Sample-42" }));
        Assert.Equal(GAI_Result.OK, lp.GetAssayInfo(adr, out var result, out var sampleId));
        Assert.Equal("POS", result);
        Assert.Equal("Sample-42", sampleId);

        var nvm = new SNvmInfo { ID = "Sample-42", TimeUTC = 1700000000, QrCode = "1200010304020407", Channels = new byte[] { 2, 4, 3, 1 } };
        Assert.Equal(Result.OK, lp.WriteNvm(adr, NvmType.NVM_INFO, nvm));
        Assert.Equal(Result.OK, lp.GetNvmInfo(adr, NvmType.NVM_INFO, out var back));
        Assert.Equal(nvm.QrCode, back.QrCode);
        Assert.Equal(nvm.TimeUTC, back.TimeUTC);

        // Starting device 1 with these values must end in Error with code 1234; ResetErrors then
        // returns the device to Available.
        Assert.Equal(S_Result.Success, lp.Start(adr, 600, 6500));
        Device.Until(() => lp.GetDeviceStatus(adr, out var s) == Result.OK && s.status == DeviceStatus.Error);
        Assert.Equal(Result.OK, lp.GetErrors(adr, 10, out var errors, out var nErrors));
        Assert.Equal(1234, errors[0].uErrorCode);
        Assert.Equal(E_Result.Success, lp.ResetErrors(adr));
        lp.GetDeviceStatus(adr, out var after);
        Assert.Equal(DeviceStatus.Available, after.status);

        Assert.Equal(Result.OK, lp.GetInclination(adr, out var incl));
        Assert.Equal(12, incl.Alpha);
        Assert.Equal(Result.OK, lp.GetPowerInfo(adr, out var power));
        // 3500 + 50 × 7 = 3850.
        Assert.Equal(3500 + 50 * 7, power.Voltage);
        Assert.Equal(H_Result.Success, lp.HeatControl(adr, 1, (ChannelControl)1, 6000, 1000));
        Assert.Equal(H_Result.Success, lp.GetHeaterData(adr, out var heater, 1));
        Assert.Equal(6000, heater.iTempSet);
        // Heater 1 answers; heater 5 is refused.
        Assert.NotEqual(H_Result.Success, lp.GetHeaterData(adr, out _, 5));
        Assert.Equal(DC_Result.Success, lp.DetectorControl(adr, 0, false));
        Assert.Equal(Result.OK, lp.GetRawDetectorData(adr, out var raw1, out _, out _, out _));
        Assert.Equal(40, raw1);
        Assert.Equal(Result.OK, lp.Confirm(adr, ConfirmType.GetReason, out var reason));
        // ConfirmType 7 is refused, unlike GetReason.
        Assert.NotEqual(Result.OK, lp.Confirm(adr, (ConfirmType)7, out _));

        // Bytes 1 to 80 written at offset 0 in a single block must all read back.
        var block = Enumerable.Range(1, 80).Select(i => (byte)i).ToArray();
        Assert.Equal(Result.OK, lp.WriteNvm(adr, NvmType.NVM_INFO, 0, block.Length, block, out var written));
        Assert.Equal(80, written);
        Assert.Equal(Result.OK, lp.GetNvmInfo(adr, NvmType.NVM_INFO, 0, 80, out var read, out _));
        Assert.Equal(block, read);
    }

    // An empty serial opens the first cluster, as TransacterLibusb does.
    [Fact]
    public void EmptySerialOpensTheFirstCluster()
    {
        var lp = Device.Open();
        // An empty serial goes to the first cluster, whose device 0 has the serial ending in 01.
        Assert.Equal(Result.OK, lp.GetDeviceInfo(Device.At("", 0), out var info));
        Assert.Equal(0x00C0FFEE00000001UL, info.nSerial);
    }

    // The desktop's TelvoMexMultiThread: cached points from an offset, WriteAssay's count, the NVM read result kept.
    [Fact]
    public void MultiThreadAnswersFromItsDeviceThreads()
    {
        Device.Open();
        Rules.BareCore();
        // The private field lpMultiThread is set on CoreDesktop.Self so that NvmCollector below
        // goes through this instance; finally clears it and sets it back to null.
        var field = typeof(CoreDesktop).GetField("lpMultiThread", BindingFlags.NonPublic | BindingFlags.Instance);
        var mt = new TelvoMexMultiThread();
        field.SetValue(CoreDesktop.Self, mt);
        try
        {
            string[] serials = null;
            // Polls because the device threads list the clusters only after starting.
            Device.Until(() => mt.GetClusters(out serials) == 2);
            var adr = Device.At(serials[0], 0);
            Device.Until(() => mt.GetDeviceStatus(adr, out _) == Result.OK);
            mt.Start(adr, 600, 6500);
            ushort[,] all = null;
            // Waits for Finished and for all 20 points to be cached before reading a part.
            Device.Until(() => mt.GetDeviceStatus(adr, out var s) == Result.OK && s.status == DeviceStatus.Finished
                && mt.GetPoints(adr, 0, 0, 65535, out all, out var n) == GP_Result.Success && n == 20);
            // Offset 5 with count 10 gives points 5 to 14: part[0] is all[5] and part[9] is
            // all[14].
            Assert.Equal(GP_Result.Success, mt.GetPoints(adr, 0, 5, 10, out var part, out var cnt));
            Assert.Equal(10, cnt);
            Assert.Equal(all[5, 0], part[0, 0]);
            Assert.Equal(all[14, 3], part[9, 3]);

            // Writes 4 bytes at offset 32, and the reported count must be 4.
            Assert.Equal(WA_Result.OK, mt.WriteAssay(adr, 32, 4, new byte[] { 80, 79, 83, 0 }, out var written));
            Assert.Equal(4, written);

            // Init comes before CollectData, and the result is then read by the same name, A.
            var nvm = new NvmCollector();
            nvm.Init();
            nvm.CollectData("A", serials[0], 0);
            Assert.Equal(Result.Success, nvm.GetNvmResult("A"));
        }
        finally
        {
            mt.Clear();
            field.SetValue(CoreDesktop.Self, null);
        }
    }
}
