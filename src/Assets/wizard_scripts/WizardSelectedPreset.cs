/*
 * Serializable data holder for the settings decoded from a wizard code: the code, four channel
 * analysis types, a threshold, ampTime and a few flags. WizardController multiplies ampTime by 60
 * before starting a test.
 */
using UnityEngine;

[System.Serializable]
public class WizardSelectedPreset
{
    public string code;
    public CompletedTests.AnalizType channel1;
    public CompletedTests.AnalizType channel2;
    public CompletedTests.AnalizType channel3;
    public CompletedTests.AnalizType channel4;
    public int threshold;
    public int ampTime;
    public int zabType;
    public bool isDirect;
    public bool isProkol;
}
