/*
 * Builds the test's CSV in memory and writes it in one call. Serialize reads the test field, which
 * must be set first, and skips channel slots whose analysis is none. For each remaining channel it
 * takes the result code from VirusChecker and the target name from TelvomexUtils, then passes
 * every field through Quote. Awake stores the instance in the static self field.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

// Writes the LIMS CSV of one test: a header row and one row per used channel.
public class LisSerializerCSV : MonoBehaviour
{
    public static LisSerializerCSV self;

    public string Extension = ".csv";

    public CompletedTests test;

    void Awake()
    {
        self = this;
    }

    public bool Serialize(string filePath)
    {
        var sb = new StringBuilder("Sample,Device,Date,User,Threshold,Channel,Target,Result,Ct\r\n");
        string date = TelvomexUtils.UnixTimestampToDateTime(test.timeDateUnix).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        CompletedTests.AnalizType[] types = { test.type1, test.type2, test.type3, test.type4 };
        for (int i = 0; i < 4; i++)
        {
            if (types[i] == CompletedTests.AnalizType.none)
            {
                continue;
            }
            VirusChecker.GetChannelResultForLIS(test, i, out string result);
            // Ct comes from the threshold time, which is stored as an offset from the zero
            // DateTimeOffset, so 90 seconds after it prints as 1.5 and no time leaves the field
            // empty.
            DateTimeOffset? ct = test.sample?.ThresholdTimes?[i];
            string[] row =
            {
                test.cartridgeID?.Replace("\0", string.Empty), test.sample?.Id, date, test.sample?.User,
                test.treshhold.ToString(), (i + 1).ToString(), TelvomexUtils.GetLisAnalizType(types[i]),
                result == "1" ? "POSITIVE" : result == "0" ? "NEGATIVE" : "INVALID",
                ct.HasValue ? (ct.Value - new DateTimeOffset()).TotalMinutes.ToString("0.0", CultureInfo.InvariantCulture) : ""
            };
            for (int j = 0; j < row.Length; j++)
            {
                sb.Append(j == 0 ? "" : ",").Append(Quote(row[j]));
            }
            sb.Append("\r\n");
        }
        File.WriteAllText(filePath, sb.ToString(), new UTF8Encoding(false));
        return true;
    }

    static string Quote(string s)
    {
        s = s ?? "";
        // Fields containing a comma, quote or line break are wrapped in quotes with inner quotes
        // doubled, so a"b becomes "a""b".
        return s.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0 ? s : "\"" + s.Replace("\"", "\"\"") + "\"";
    }
}
