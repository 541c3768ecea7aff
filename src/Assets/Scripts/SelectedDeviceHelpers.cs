/*
 * Static helpers that turn test states and analysis types into localized label text and map colour
 * names to sprite tints. GetResultByEnum has two paths: with Bluetooth on, each sample state gets
 * its own localized word; otherwise only Positive is localized and everything else reads "N/A".
 * The colour setters share one palette across two sprite types.
 */
using UnityEngine;

public class SelectedDeviceHelpers
{
    public static string GetResultByEnum(TelvoMex.SampleState sampleState, TelvoMex.SampleState ipcSampleState, CompletedTests.AnalizType anType)
    {
        // Bluetooth mode gives every listed state, including the IPC states, its own localization
        // key.
        if (CoreDesktop.Self.isBluetooth)
        {
            // A state missing from the switch below falls through and returns this empty string.
            var resultStr = "";
            switch (sampleState)
            {
                case TelvoMex.SampleState.Negative:
                    resultStr = Localization.Get("negative", true);
                    break;
                case TelvoMex.SampleState.Positive:
                    resultStr = Localization.Get("positive", true);
                    break;
                case TelvoMex.SampleState.Valid:
                    resultStr = Localization.Get("Valid", true);
                    break;
                case TelvoMex.SampleState.Invalid:
                    resultStr = Localization.Get("Invalid", true);
                    break;
                case TelvoMex.SampleState.Unknown:
                    resultStr = Localization.Get("unknown", true);
                    break;
                // None and Unknown deliberately share the "unknown" key, so both display
                // identically.
                case TelvoMex.SampleState.None:
                    resultStr = Localization.Get("unknown", true);
                    break;
                case TelvoMex.SampleState.IPC_Valid:
                    resultStr = Localization.Get("IPC_Valid", true);
                    break;
                case TelvoMex.SampleState.IPC_Invalid:
                    resultStr = Localization.Get("IPC_Invalid", true);
                    break;
                case TelvoMex.SampleState.IPC_Unknown:
                    resultStr = Localization.Get("IPC_Unknown", true);
                    break;
            }
            return resultStr;

        }

        // Without Bluetooth, Negative is not distinguished from the default case: both show the
        // literal "N/A", which is not localized.
        var resStr = "";

        switch (sampleState)
        {
            case TelvoMex.SampleState.Negative:
                resStr = "N/A";
                break;
            case TelvoMex.SampleState.Positive:
                resStr = Localization.Get("positive", true);
                break;
            default:
                resStr = "N/A";
                break;
        }

        return resStr;
    }

    /// <summary>
    /// Writes straight into the given label. Unlisted types fall back to the "none" key, the same
    /// as AnalizType.none.
    /// </summary>
    public static void SetTypeNameLabel(CompletedTests.AnalizType type, UILabel myLabel)
    {
        switch (type)
        {
            case CompletedTests.AnalizType.none:
                myLabel.text = Localization.Get("none", true);
                break;
            case CompletedTests.AnalizType.fluA:
                myLabel.text = Localization.Get("fluA", true);
                break;
            case CompletedTests.AnalizType.fluB:
                myLabel.text = Localization.Get("fluB", true);
                break;
            case CompletedTests.AnalizType.covid:
                myLabel.text = Localization.Get("covid", true);
                break;
            case CompletedTests.AnalizType.IPC:
                myLabel.text = Localization.Get("ipc", true);
                break;
            case CompletedTests.AnalizType.GBS:
                myLabel.text = Localization.Get("GBS", true);
                break;
            case CompletedTests.AnalizType.CT:
                myLabel.text = Localization.Get("CT", true);
                break;
            case CompletedTests.AnalizType.NG:
                myLabel.text = Localization.Get("NG", true);
                break;
            case CompletedTests.AnalizType.MTB:
                myLabel.text = Localization.Get("MTB", true);
                break;
            case CompletedTests.AnalizType.MG:
                myLabel.text = Localization.Get("MG", true);
                break;
            default:
                myLabel.text = Localization.Get("none", true);
                break;
        }
    }

    /// <summary>
    /// Unrecognized colour names, and any differently cased name, leave the sprite's current colour
    /// untouched.
    /// </summary>
    public static void SetColorElem(UISprite el, string v)
    {
        switch (v)
        {
            case "green":
                // Components are 0–1 floats, so green is about (0.686, 0.804, 0.329).
                el.color = new Color(175f / 255f, 205f / 255f, 84f / 255f);
                break;
            case "yellow":
                // Yellow works out to about (0.753, 1, 0).
                el.color = new Color(192f / 255f, 1f, 0f);
                break;
            case "red":
                el.color = new Color(1f, 82f / 255f, 0f / 255f);
                break;
        }
    }

    /// <summary>
    /// Same palette as the UISprite overload. Change both together or the two sprite types will
    /// tint differently.
    /// </summary>
    public static void SetColorElem(UI2DSprite el, string v)
    {
        switch (v)
        {
            case "green":
                el.color = new Color(175f / 255f, 205f / 255f, 84f / 255f);
                break;
            case "yellow":
                el.color = new Color(192f / 255f, 1f, 0f);
                break;
            case "red":
                el.color = new Color(1f, 82f / 255f, 0f /255f);
                break;
        }
    }

}
