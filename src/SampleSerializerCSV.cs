/*
 * Reads and writes one test result as a tab-separated text report: a header with user, date,
 * device id, barcode and threshold, four channel lines with a Cq time and a result word, a status
 * line, then rows of four integer readings. Deserialize picks the text encoding from the
 * byte-order mark, parses each line by fixed prefixes and positions, and appends a Sample to the
 * Samples list it was given. Serialize writes only the first Sample of that list back in the same
 * layout as UTF-16. The string/enum helpers map channel, result and status words in both
 * directions, and each Cq time is carried as minutes added to a default DateTimeOffset.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using sio = System.IO.File;

namespace TelvoMex
{
    /// <summary>
    /// One reading on a channel curve: X is the row number in the file, RawY the value read, and Y
    /// starts equal to RawY; Serialize writes only RawY.
    /// </summary>
    [Serializable]
    public class Point
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double RawY { get; set; }
    }
    /// <summary>
    /// One test result with four channel slots; States, Channels and ThresholdTimes are indexed by
    /// channel 0 to 3, and Points is indexed [row, channel].
    /// </summary>
    [Serializable]
    public class Sample
    {
        public string User { get; set; }
        public DateTime? DateTimeStart { get; set; }
        public DateTimeOffset? Time { get; set; }
        public string Id { get; set; }
        public string Barcode { get; set; }
        public int? Threshold { get; set; }
        public SampleState[] States { get; set; }
        public ChannelType[] Channels { get; set; }
        public DateTimeOffset?[] ThresholdTimes { get; set; }
        public SampleStatus? Status { get; set; }
        public Point[,] Points { get; set; }

        /// <summary>
        /// Every slot starts as an Invalid state on no channel with no threshold time, so channels
        /// a file does not set stay none.
        /// </summary>
        public Sample()
        {
            States = new SampleState[] { SampleState.Invalid, SampleState.Invalid, SampleState.Invalid, SampleState.Invalid };
            Channels = new ChannelType[] { ChannelType.none, ChannelType.none, ChannelType.none, ChannelType.none };
            ThresholdTimes = new DateTimeOffset?[4];
        }
    }
    public class SampleSerializerCSV : ISampleSerializer
    {
        public string Extension { get => ".csv"; }

        /// <summary>
        /// Invalid and IPC_Invalid both print INVALID TEST, so on reading the IPC variant is
        /// recovered only from the channel type. Valid has no case and prints an empty string,
        /// which reads back as Unknown.
        /// </summary>
        static string ToString(SampleState state)
        {
            switch (state)
            {
                case SampleState.Negative: return "NEGATIVE";
                case SampleState.Positive: return "POSITIVE";
                case SampleState.Invalid: return "INVALID TEST";
                case SampleState.Unknown: return "UNKNOWN";
                case SampleState.IPC_Valid: return "VALID TEST";
                case SampleState.IPC_Invalid: return "INVALID TEST";
                case SampleState.IPC_Unknown: return "UNKNOWN";
            }
            return "";
        }
        /// <summary>
        /// isIPC picks the IPC_ variant for the three words shared with ordinary channels; any
        /// unlisted text gives Unknown.
        /// </summary>
        static SampleState ToSampleState(string s, bool isIPC)
        {
            switch (s)
            {
                case "POSITIVE": return SampleState.Positive;
                case "NEGATIVE": return SampleState.Negative;
                case "VALID TEST": return isIPC? SampleState.IPC_Valid: SampleState.Valid;
                case "INVALID TEST": return isIPC ? SampleState.IPC_Invalid : SampleState.Invalid;
                case "UNKNOWN": return isIPC ? SampleState.IPC_Unknown : SampleState.Unknown;
            }
            return SampleState.Unknown;
        }

        /// <summary>
        /// Inverse of the channel names Serialize writes; the word None and any unlisted text give
        /// none.
        /// </summary>
        static ChannelType ToChannel(string s)
        {
            switch (s)
            {
                case "COVID": return ChannelType.Covid19;
                case "IPC": return ChannelType.IPC;
                case "FLUA": return ChannelType.FluA;
                case "FLUB": return ChannelType.FluB;
                case "GBS": return ChannelType.GBS;
                case "CT": return ChannelType.CT;
                case "NG": return ChannelType.NG;
                case "MTB": return ChannelType.MTB;
                case "MG": return ChannelType.MG;
            }
            return ChannelType.none;
        }

        /// <summary>
        /// Matches the upper-case enum names Serialize writes, e.g. Cancelled is written as
        /// CANCELLED; any other text yields Unknown.
        /// </summary>
        static SampleStatus ToSampleStatus(string s)
        {
            switch (s)
            {
                case "FINISHED": return SampleStatus.Finished;
                case "PROGRESS": return SampleStatus.Progress;
                case "CANCELLED": return SampleStatus.Cancelled;
                case "ERROR": return SampleStatus.Error;
            }
            return SampleStatus.Unknown;
        }

        /// <summary>
        /// The Samples registry passes in its own list, so Deserialize appends to that shared list
        /// and Serialize reads from it.
        /// </summary>
        public List<Sample> Samples { get; set; }

        /// <summary>
        /// Reads up to four leading bytes and compares them with known byte-order marks, falling
        /// back to UTF-8 when none match; bytes past the end of a shorter file stay zero.
        /// </summary>
        public static System.Text.Encoding GetEncoding(String filename)
        {
            
            byte[] bom = new byte[4];
            using (System.IO.FileStream file = new System.IO.FileStream(filename, FileMode.Open, FileAccess.Read))
            {
                file.Read(bom, 0, 4);
            }

            if (bom[0] == 0x2b && bom[1] == 0x2f && bom[2] == 0x76) return System.Text.Encoding.UTF7;
            if (bom[0] == 0xef && bom[1] == 0xbb && bom[2] == 0xbf) return System.Text.Encoding.UTF8;
            // Must stay before the UTF-16LE test, because the UTF-32LE mark FF FE 00 00 also
            // starts with FF FE.
            if (bom[0] == 0xff && bom[1] == 0xfe && bom[2] == 0 && bom[3] == 0) return System.Text.Encoding.UTF32; //UTF-32LE
            // Output from Serialize matches here: a UTF-16LE mark followed by 'U' of USER gives FF
            // FE 55 00.
            if (bom[0] == 0xff && bom[1] == 0xfe) return System.Text.Encoding.Unicode; //UTF-16LE
            if (bom[0] == 0xfe && bom[1] == 0xff) return System.Text.Encoding.BigEndianUnicode; //UTF-16BE
            if (bom[0] == 0 && bom[1] == 0 && bom[2] == 0xfe && bom[3] == 0xff) return new System.Text.UTF32Encoding(true, true); //UTF-32BE

            return System.Text.Encoding.UTF8;
        }
        public bool Deserialize(string filePath)
        {            
            System.Text.Encoding enc = GetEncoding(filePath);
            CoreDesktop.Self.DebugPublish("::::" + enc.ToString(), false);
            // Splitting on LF alone leaves a trailing CR on each record, so the parsers below
            // either include \r in their pattern or cut one character off the end; TrimEnd drops
            // final LFs so no empty last record appears.
            string[] records = sio.ReadAllText(filePath, enc).TrimEnd('\n').Split('\n');
            { 
                var sample = new Sample();
                // Record 0 is the USER line, which is skipped, so User is not read back.
                int index = 1;
                // The pattern includes the trailing \r and the two spaces between date and time
                // that Serialize writes.
                sample.DateTimeStart = DateTime.ParseExact(records[index], "DATE: MM/dd/yy  HH:mm:ss\r", CultureInfo.InvariantCulture);
                ++index;
                {
                    string s = "Device ID:  ";
                    // Drops the 12-character prefix and the final \r: "Device ID:  A7\r" has
                    // length 15, giving Substring(12, 2) = "A7".
                    sample.Id = records[index].Substring(s.Length, records[index].Length - s.Length - 1);
                }
                ++index;
                // 16 is the length of "SAMPLE BARCODE: ", and the extra 1 removes the \r.
                sample.Barcode = records[index].Substring(16, records[index].Length - 16 - 1);
                ++index;
                // 11 is the length of "Threshold: ".
                sample.Threshold = Convert.ToInt32(records[index].Substring(11, records[index].Length - 11 - 1));
                ++index;
                sample.States = new SampleState[4];
                sample.ThresholdTimes = new DateTimeOffset?[4];
                // Exactly four channel lines follow; Serialize writes two tabs after the name, so
                // the fields are name, empty, Cq text and result word.
                for(int i=0;i<4;i++)
                {
                    var channelInfo = records[index++].Split('\t');
                    try
                    {
                        sample.Channels[i] = ToChannel(channelInfo[0]);
                    }
                    catch{}

                    int iTimeStart = channelInfo[2].IndexOf("Cq:");
                    int iTimeEnd = channelInfo[2].IndexOf("min");
                    if (iTimeEnd != -1)
                        sample.ThresholdTimes[i] = (new DateTimeOffset()).AddMinutes(Convert.ToDouble(channelInfo[2].Substring(iTimeStart+3, iTimeEnd- iTimeStart-3), CultureInfo.InvariantCulture));
                    // Trim removes the trailing \r before matching, and the IPC flag comes from
                    // the channel parsed on this same line.
                    sample.States[i] = ToSampleState(channelInfo[3].Trim(), sample.Channels[i] == ChannelType.IPC);
                }
                {
                    // The status line is consumed even when parsing fails, leaving Status null;
                    // "STATUS: FINISHED" minus its 8-character prefix gives FINISHED.
                    var state = records[index];
                    try
                    {
                        string[] stateStr = state.Split('\t');
                        string sds = stateStr[0].Substring(8, stateStr[0].Length - 8);
                        sample.Status = ToSampleStatus(sds);
                    }
                    catch
                    {

                    }
                    ++index;
                }

                // Every remaining record is treated as a curve row; a row that does not split into
                // exactly four fields leaves its four Points null.
                var pointRecords = records.Length - index;
                string[] pointValues = new string[pointRecords];
                Array.Copy(records, index, pointValues, 0, pointRecords);
                sample.Points = new Point[pointRecords, 4];
                for (int i = 0; i < pointValues.Length; i++)
                {
                    var values = pointValues[i].Split('\t');
                    if (values.Length == 4)
                    {
                        for (int j = 0; j < 4; j++)
                        {
                            // Convert.ToInt32 accepts the trailing \r left on the last field.
                            sample.Points[i, j] = new Point()
                            {
                                X = (double)i,
                                RawY = Convert.ToInt32(values[j]),
                                Y = Convert.ToInt32(values[j])
                            };
                        }
                    }
                }

                Samples.Add(sample);
            }

            // Returns true whenever no exception escapes; a malformed header line throws instead
            // of returning false.
            return true;
        }

        /// <summary>
        /// Writes only the first sample, or an empty string when the list is empty, always as
        /// UTF-16LE so GetEncoding recognises it on reading.
        /// </summary>
        public bool Serialize(string filePath)
        {
            string s = "";
            if (Samples.Count != 0)
            {
                Sample sample = Samples[0];
                s += "USER: " + sample.User + "\r\n";
                // Dots are literal in a custom format and are swapped for slashes afterwards,
                // because '/' in the pattern would become the current culture's date separator.
                s += sample.DateTimeStart.Value.ToString("DATE: MM.dd.yy  HH:mm:ss\r\n").Replace('.','/');
                s += "Device ID:  " + sample.Id + "\r\n";
                s += "SAMPLE BARCODE: " + sample.Barcode + "\r\n";
                s += "Threshold: " + sample.Threshold.ToString() + "\r\n";
                for (int i = 0; i < sample.States.Length; i++)
                {
                    // With the tab added below and the one that opens the Cq text, each name is
                    // followed by two tabs, giving the empty second field Deserialize expects.
                    if(sample.Channels[i]==ChannelType.Covid19)
                        s += "COVID";
                    else if(sample.Channels[i]==ChannelType.IPC)
                        s += "IPC";
                    else if (sample.Channels[i] == ChannelType.FluA)
                        s += "FLUA";
                    else if (sample.Channels[i] == ChannelType.FluB)
                        s += "FLUB";
                    else if (sample.Channels[i] == ChannelType.GBS)
                        s += "GBS";
                    else if (sample.Channels[i] == ChannelType.CT)
                        s += "CT";
                    else if (sample.Channels[i] == ChannelType.NG)
                        s += "NG";
                    else if (sample.Channels[i] == ChannelType.MTB)
                        s += "MTB";
                    else if (sample.Channels[i] == ChannelType.MG)
                        s += "MG";
                    else if (sample.Channels[i] == ChannelType.none)
                        s += "None";

                    s += "\t";
                    // A time is printed only for a real channel with a non-default value, using a
                    // dot and at most two decimals, e.g. "12.5 min.".
                    if (sample.ThresholdTimes[i].HasValue && sample.Channels[i] != ChannelType.none && sample.ThresholdTimes[i].Value.Ticks != 0)
                        s += "\t   Cq: " + (sample.ThresholdTimes[i].Value - new DateTimeOffset()).TotalMinutes.ToString("0.##", CultureInfo.InvariantCulture) + " min.\t" + ToString(sample.States[i]) + "\r\n";
                    else
                        s+= "\t   Cq: N\\A.\t" + ToString(sample.States[i]) + "\r\n";
                }
                if (sample.Status.HasValue)
                {
                    // Other statuses print their enum name upper-cased, which ToSampleStatus reads
                    // back.
                    if(sample.Status == SampleStatus.Finished)
                        s += "STATUS: FINISHED\t\n";
                    else if (sample.Status == SampleStatus.Error)
                        s += "STATUS: ERROR\t\n";
                    else
                        s += "STATUS: " + sample.Status.ToString().ToUpper() + "\t\n";
                }
                // Points.Length counts all cells, so dividing by four gives the row count; RawY is
                // written, so values changed only in Y are not saved.
                for (int i = 0; i < sample.Points.Length / 4; i++)
                {
                    s += sample.Points[i, 0].RawY.ToString()
                        + "\t" + sample.Points[i, 1].RawY.ToString()
                        + "\t" + sample.Points[i, 2].RawY.ToString()
                        + "\t" + sample.Points[i, 3].RawY.ToString() + "\r\n";
                }
            }

            sio.WriteAllText(filePath,s, System.Text.Encoding.Unicode);

            return true;
        }
    }

}
