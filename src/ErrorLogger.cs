/*
 * Appends timestamped entries to one text file per day, kept in a logs folder under the persistent
 * data path, and notes each save in the Unity console. LogData builds the day's file name, creates
 * the folder, and on first use of a day's file writes a header line. It then appends the timestamp
 * from GetTimestamp, the given data and an end marker.
 */
using UnityEngine;
using System.IO;

public class ErrorLogger : MonoBehaviour
{
    /// <summary>
    /// Gives day.month.year hour:minute:second, with every field except the year zero-padded to two
    /// digits, so day 5 and hour 9 show as 05 and 09.
    /// </summary>
    public static string GetTimestamp()
    {
        string parsedDay = System.DateTime.Now.Day.ToString();
        string parsedMonth = System.DateTime.Now.Month.ToString();
        string parsedHour = System.DateTime.Now.Hour.ToString();
        string parsedMinute = System.DateTime.Now.Minute.ToString();
        string parsedSecond = System.DateTime.Now.Second.ToString();

        if (parsedDay.Length == 1)
        {
            parsedDay = '0' + parsedDay;
        }

        if (parsedMonth.Length == 1)
        {
            parsedMonth = '0' + parsedMonth;
        }

        if (parsedHour.Length == 1)
        {
            parsedHour = '0' + parsedHour;
        }

        if (parsedMinute.Length == 1)
        {
            parsedMinute = '0' + parsedMinute;
        }

        if (parsedSecond.Length == 1)
        {
            parsedSecond = '0' + parsedSecond;
        }

        string ts = parsedDay + '.' + parsedMonth + '.' +
                    System.DateTime.Now.Year.ToString() + ' ' +
                    parsedHour + ':' + parsedMinute + ':' + parsedSecond;

        return ts;
    }

    public static void LogData(string stringData)
    {
        Debug.Log("Saving to log file data: " + stringData);

        // The file name is not padded, so year Y, month 3, day 5 gives Y_3_5.txt.
        string fn = System.DateTime.Now.Year.ToString() + "_" +
                    System.DateTime.Now.Month.ToString() + "_" +
                    System.DateTime.Now.Day.ToString();

        string filePath = Path.Combine(Application.persistentDataPath, "logs", fn + ".txt");
        if (!Directory.Exists(Path.Combine(Application.persistentDataPath, "logs")))
        {
            Directory.CreateDirectory(Path.Combine(Application.persistentDataPath, "logs"));
        }
        // A day's file starts with one header line before its first entry.
        if (!File.Exists(filePath))
        {
            using (StreamWriter sw = File.CreateText(filePath))
            {
                sw.WriteLine("Starting new log: " + fn);
            }
        }
        // Each entry is three lines: timestamp, data, end marker.
        using (StreamWriter sw = File.AppendText(filePath))
        {
            sw.WriteLine(GetTimestamp());
            sw.WriteLine(stringData);
            sw.WriteLine("End of error");
        }
        Debug.Log("Saved error log to file : " + filePath);
    }
}
