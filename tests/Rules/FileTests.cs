/*
 * Writes program file formats and reads them back. xUnit makes a new instance for each test, so
 * each test gets its own temp folder, created in the constructor and deleted with everything in it
 * by Dispose. The NVM record and the users file are checked on their own objects. Sample files go
 * through the shared Samples.Instance, with Rules.BareCore called first.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using TelvoMex;
using UnityEngine;
using Xunit;

// The files the program writes and reads back: NVM record, sample files (.csv, .lpd), users file (.lpu).
public class FileTests : IDisposable
{
    /// <summary>
    /// Eight hex digits of a new GUID keep the folders of separate tests apart.
    /// </summary>
    readonly string dir = Path.Combine(Path.GetTempPath(), "tmxfiles-" + Guid.NewGuid().ToString("N").Substring(0, 8));

    public FileTests()
    {
        Directory.CreateDirectory(dir);
    }

    public void Dispose()
    {
        Directory.Delete(dir, true);
    }

    /// <summary>
    /// 80 bytes is the full serialized length checked below; 40 cuts it in half.
    /// </summary>
    [Theory]
    [InlineData(80)]   // the whole record
    [InlineData(40)]   // a short read: the rest reads as zero
    public void NvmRecordRoundTrip(int length)
    {
        // TimeUTC is a 32-bit value, so the round trip checks all four of its bytes.
        var nvm = new SNvmInfo { ID = "Sample-7", TimeUTC = 0xA1B2C3D4, QrCode = "1200010304020407", Channels = new byte[] { 2, 4, 3, 1 } };
        var bytes = nvm.Serialize();
        Assert.Equal(80, bytes.Length);
        var back = new SNvmInfo();
        // Even with only 40 bytes, each field compared below must come back equal.
        back.Deserialize(bytes.Take(length).ToArray());
        Assert.Equal("Sample-7", back.ID);
        Assert.Equal(0xA1B2C3D4, back.TimeUTC);
        Assert.Equal(nvm.QrCode, back.QrCode);
        Assert.Equal(nvm.Channels, back.Channels);
    }

    static Sample MakeSample()
    {
        // Three points on each of four channels, with both null and set threshold times.
        var s = new Sample
        {
            User = "Admin",
            DateTimeStart = new DateTime(2024, 3, 5, 14, 7, 9),
            Id = "MX000101",
            Barcode = "S-1",
            Threshold = 120,
            Status = SampleStatus.Finished,
            Channels = new[] { ChannelType.Covid19, ChannelType.FluB, ChannelType.FluA, ChannelType.IPC },
            States = new[] { SampleState.Positive, SampleState.Negative, SampleState.Negative, SampleState.Positive },
            ThresholdTimes = new DateTimeOffset?[] { new DateTimeOffset().AddMinutes(17), null, null, new DateTimeOffset().AddMinutes(21) },
            Points = new Point[3, 4],
        };
        for (int i = 0; i < 3; i++)
        {
            for (int c = 0; c < 4; c++)
            {
                // RawY = 1000 + 100 × channel + index, so point [2, 3] is 1000 + 300 + 2 = 1302,
                // as checked after reading.
                s.Points[i, c] = new Point { X = i, RawY = 1000 + 100 * c + i };
            }
        }
        return s;
    }


    [Theory]
    [InlineData(".csv")]
    [InlineData(".lpd")]
    public void SampleFileRoundTrip(string extension)
    {
        // Run before Samples.Instance is used.
        Rules.BareCore();
        var samples = Samples.Instance;
        samples.Clear();
        samples.Add(MakeSample());
        // The extension is the only thing that differs between the two cases.
        samples.FilePath = Path.Combine(dir, "s" + extension);
        Assert.True(samples.Serialize());
        // Clearing first means the values checked come from the file, not from memory.
        samples.Clear();
        var back = Rules.ReadSample(samples.FilePath);
        Assert.Equal(new DateTime(2024, 3, 5, 14, 7, 9), back.DateTimeStart);
        Assert.Equal("S-1", back.Barcode);
        Assert.Equal(120, back.Threshold);
        Assert.Equal(SampleStatus.Finished, back.Status);
        Assert.Equal(ChannelType.FluA, back.Channels[2]);
        Assert.Null(back.ThresholdTimes[1]);
        Assert.Equal(17, back.ThresholdTimes[0].Value.Minute);
        Assert.Equal(1302, back.Points[2, 3].RawY);
        Assert.Equal(new[] { SampleState.Positive, SampleState.Negative, SampleState.Negative, SampleState.Positive }, back.States);

        // Cq past the hour or with a fraction; a state other than negative with no Cq.
        var more = MakeSample();
        more.ThresholdTimes[0] = new DateTimeOffset().AddMinutes(75.5);
        more.ThresholdTimes[3] = new DateTimeOffset().AddMinutes(60);
        more.States[2] = SampleState.Invalid;
        // After the Clear this is the only sample, and Serialize overwrites the same file.
        samples.Add(more);
        Assert.True(samples.Serialize());
        samples.Clear();
        back = Rules.ReadSample(samples.FilePath);
        // Subtracting a default DateTimeOffset turns the value read back into minutes again.
        Assert.Equal(75.5, (back.ThresholdTimes[0].Value - new DateTimeOffset()).TotalMinutes);
        Assert.Equal(60, (back.ThresholdTimes[3].Value - new DateTimeOffset()).TotalMinutes);
        Assert.Equal(SampleState.Invalid, back.States[2]);
        Assert.Equal(1302, back.Points[2, 3].RawY);
    }

    [Fact]
    public void UsersFileAddEditRemoveAuthenticate()
    {
        // Uses the class's own extension constant for the file name.
        var path = Path.Combine(dir, "u" + UsersFromFile.EXTENSION);
        var users = new UsersFromFile { FilePath = path };
        Assert.Equal(UserResult.Success, users.Add("ann", "h1"));
        // A duplicate name, an empty name and an empty password each give their own result code,
        // and none of them is added.
        Assert.Equal(UserResult.UserExists, users.Add("ann", "h2"));
        Assert.Equal(UserResult.IncorrectLogin, users.Add("", "h2"));
        Assert.Equal(UserResult.IncorrectPassword, users.Add("bob", ""));
        Assert.Equal(UserResult.Success, users.Add("bob", "h3"));
        Assert.Equal(UserResult.Success, users.Edit("ann", "h4"));
        Assert.Equal(UserResult.NoUser, users.Edit("eve", "h4"));
        Assert.Equal(UserResult.Success, users.Remove("bob"));
        Assert.True(users.Serialize());
        // ann is still a user, yet the name is absent from the file text, so it is not written as
        // plain text.
        Assert.DoesNotContain("ann", File.ReadAllText(path));

        // A new instance with the same path must read the saved users.
        var back = new UsersFromFile { FilePath = path };
        Assert.Equal(UserResult.Success, back.Authentication("ann", "h4"));
        // A known name with an old password gives WrongPassword; a removed name gives NoUser.
        Assert.Equal(UserResult.WrongPassword, back.Authentication("ann", "h1"));
        Assert.Equal(UserResult.NoUser, back.Authentication("bob", "h3"));
    }

    [Fact]
    public void EncrypterWithWrongKeyGivesEmpty()
    {
        var key = new byte[32];
        var iv = new byte[16];
        // Data encrypted with one key and IV decrypts back to the same text.
        var data = Encrypter.Encrypt("{\"Users\":[]}", key, iv);
        Assert.Equal("{\"Users\":[]}", Encrypter.Decrypt(data, key, iv));
        key[0] = 1;
        // Changing one key byte gives an empty string rather than an exception; five bytes that
        // are not valid data give the same.
        Assert.Equal("", Encrypter.Decrypt(data, key, iv));
        Assert.Equal("", Encrypter.Decrypt(new byte[5], new byte[32], iv));
    }
}
