/*
 * Formats a duration in seconds as a zero-padded clock string of minutes and whole seconds, adding
 * an hours field in front only when at least one full hour has passed.
 */
using UnityEngine;

public class BasicTools
{
    public static string SecondsToTimecode(float seconds)
    {

        int flooredMinutes = Mathf.FloorToInt(seconds / 60.0f);
        float remainderMinutes = seconds % 60;
        var muchMinutes = flooredMinutes % 60;
        var hours = Mathf.FloorToInt(flooredMinutes / 60);
        float ms = Mathf.FloorToInt((remainderMinutes - Mathf.FloorToInt(remainderMinutes)) * 100);
        remainderMinutes = Mathf.FloorToInt(remainderMinutes);

        var hoursString = "";
        if (hours > 0)
        {
            hoursString = GetTwoDigits(hours) + ':';
        }
        // For 3725.4 seconds there are 62 whole minutes and 5.4 seconds left over, so 2 minutes
        // past 1 hour, giving "01:02:05".
        return hoursString + GetTwoDigits(muchMinutes) + ':' + GetTwoDigits(remainderMinutes);
    }

    static string GetTwoDigits(float number)
    {
        if (number < 10)
        {
            return "0" + number.ToString();
        }
        return number.ToString();
    }
}
