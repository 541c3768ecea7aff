/*
 * Collects small helpers around tests and devices. TelvomexUtils turns an analysis type into a
 * localization key, LIS name, channel type or two-digit code, and handles MD5 text hashes and Unix
 * times. VirusChecker reads a test's per-channel sample states through one guarded lookup, so a
 * missing test, sample or state array never throws there. Errors maps device error codes to
 * localization keys, and TestCloner copies a test through a JSON round trip.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using TelvoMex;

public static class TelvomexUtils
{
    static readonly DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    // Localization key (as SelectedDeviceHelpers.SetTypeNameLabel uses) and LIS name per analysis.
    static string Key(CompletedTests.AnalizType type)
    {
        // none and IPC get fixed lowercase keys; any other type uses its enum name as written, so
        // covid gives covid.
        switch (type)
        {
            case CompletedTests.AnalizType.none: return "none";
            case CompletedTests.AnalizType.IPC: return "ipc";
            default: return type.ToString();
        }
    }

    public static string GetName(CompletedTests.AnalizType type)
    {
        return Localization.Get(Key(type));
    }

    /// <summary>
    /// covid gives COVID and other types give their upper-cased names, so fluA becomes FLUA.
    /// </summary>
    public static string GetLisAnalizType(CompletedTests.AnalizType type)
    {
        switch (type)
        {
            case CompletedTests.AnalizType.none: return "None";
            case CompletedTests.AnalizType.covid: return "COVID";
            default: return type.ToString().ToUpperInvariant();
        }
    }

    public static ChannelType AnalizTypeToSampleParam(CompletedTests.AnalizType type)
    {
        // Types are mapped member by member rather than by number, so the two enums' numeric
        // values need not agree; any unmatched type gives none.
        switch (type)
        {
            case CompletedTests.AnalizType.IPC: return ChannelType.IPC;
            case CompletedTests.AnalizType.covid: return ChannelType.Covid19;
            case CompletedTests.AnalizType.fluA: return ChannelType.FluA;
            case CompletedTests.AnalizType.fluB: return ChannelType.FluB;
            case CompletedTests.AnalizType.GBS: return ChannelType.GBS;
            case CompletedTests.AnalizType.CT: return ChannelType.CT;
            case CompletedTests.AnalizType.NG: return ChannelType.NG;
            case CompletedTests.AnalizType.MG: return ChannelType.MG;
            case CompletedTests.AnalizType.MTB: return ChannelType.MTB;
            default: return ChannelType.none;
        }
    }

    // The two-digit channel code of a test code: the enum values are the codes.
    public static string GetQRCodeAnalizType(CompletedTests.AnalizType type)
    {
        // Value 3 gives "03"; values of 100 or more give three digits.
        return ((int)type).ToString("00");
    }

    public static string GetMd5Hash(string input)
    {
        // Returns 32 lowercase hex digits, the form in which NewUserController stores passwords.
        using (MD5 md5 = MD5.Create())
        {
            StringBuilder sb = new StringBuilder();
            foreach (byte b in md5.ComputeHash(Encoding.UTF8.GetBytes(input)))
            {
                sb.Append(b.ToString("x2"));
            }
            return sb.ToString();
        }
    }

    // UTC, as CoreDesktop.GetCurrentUnixTime counts it.
    public static DateTime UnixTimestampToDateTime(int unixSeconds)
    {
        // Negative seconds give times before the epoch, and 86400 gives exactly one day after it.
        return epoch.AddSeconds(unixSeconds);
    }
}

public static class VirusChecker
{
    // Lists the analyses (IPC aside) whose channel came out positive.
    public static void CheckIfIsVirus(CompletedTests test, CompletedTests.AnalizType t1, CompletedTests.AnalizType t2,
        CompletedTests.AnalizType t3, CompletedTests.AnalizType t4, out bool virusFound, out List<CompletedTests.AnalizType> types)
    {
        // The list is always created, so callers get an empty list rather than null when nothing
        // is positive.
        types = new List<CompletedTests.AnalizType>();
        CompletedTests.AnalizType[] channels = { t1, t2, t3, t4 };
        for (int i = 0; i < 4; i++)
        {
            // IPC channels never count, even when their state is Positive.
            if (channels[i] != CompletedTests.AnalizType.none && channels[i] != CompletedTests.AnalizType.IPC
                && State(test, i) == SampleState.Positive)
            {
                types.Add(channels[i]);
            }
        }
        virusFound = types.Count > 0;
    }

    // LIS result code of a channel: "1" positive (or valid IPC), "0" negative, "2" invalid, unknown or not evaluated.
    public static void GetChannelResultForLIS(CompletedTests test, int channel, out string result)
    {
        // An out-of-range channel or missing states read as None and so give 2.
        switch (State(test, channel))
        {
            case SampleState.Positive:
            case SampleState.Valid:
            case SampleState.IPC_Valid:
                result = "1";
                break;
            case SampleState.Negative:
                result = "0";
                break;
            default:
                result = "2";
                break;
        }
    }

    static SampleState State(CompletedTests test, int channel)
    {
        // A null test, sample or state array, or a channel outside the array, yields None.
        SampleState[] states = test?.sample?.States;
        return states != null && channel >= 0 && channel < states.Length ? states[channel] : SampleState.None;
    }
}

// Localization key of a device error code (the protocol's error codes; others are "error_unknown").
public static class Errors
{
    static readonly Dictionary<ushort, string> tags = new Dictionary<ushort, string>
    {
        { 0x00, "error_none" },
        { 0x05, "error_unknown_command" },
        { 0x0A, "error_wrong_address" },
        { 0x0B, "error_cluster_changed" },
        { 0xA0, "error_command_specific" },
        { 0xC0, "error_invalid_header" },
        { 0xC1, "error_invalid_packet_sequence" },
        { 0xD0, "error_crypt_crc" },
        { 0xD1, "error_wrong_crypt_size" }
    };

    public static string GetTag(ushort errorCode)
    {
        // For example, 0x0B gives error_cluster_changed and an unlisted 0x07 gives error_unknown.
        return tags.TryGetValue(errorCode, out string tag) ? tag : "error_unknown";
    }
}

// Deep copy of a test (its sample included), so later changes of the original do not reach it.
public class TestCloner
{
    /// <summary>
    /// Replace makes deserialization build fresh collections and objects instead of adding to ones
    /// the constructor already created, so the copy gets no duplicate entries.
    /// </summary>
    static readonly JsonSerializerSettings settings = new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace };

    public CompletedTests CloneTest(CompletedTests test)
    {
        // Only members that Json.NET serializes reach the copy; a null test serializes as null and
        // comes back as null.
        return JsonConvert.DeserializeObject<CompletedTests>(JsonConvert.SerializeObject(test, settings), settings);
    }
}
