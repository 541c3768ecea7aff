/*
 * Builds a CompletedTests record for a test on a device and stores it in MainDataStorage's
 * gadgetDict under the device uid, replacing any earlier entry. Threshold, channel types and
 * ampTime come from the preset when one is given, otherwise from the stored basic parameters. An
 * empty Sample is attached with four threshold slots and a point array of zero rows and four
 * columns.
 */
using TelvoMex;
using System;
using UnityEngine;

public class TestPreparator
{
    public static CompletedTests PrepareTest(GadgetElement el, string newAssayId, WizardSelectedPreset preset)
    {
        CompletedTests testClass_temp = new CompletedTests();

        testClass_temp.preset = preset;


        // Keeps only the first 16 characters, so a 20-character id becomes its first 16; shorter
        // ids pass unchanged, and a null id throws.
        if (newAssayId.Length > 16)
            newAssayId = newAssayId.Substring(0, 16);

        testClass_temp.cartridgeID = newAssayId;
        testClass_temp.deviceID = el.uid;

        testClass_temp.id = el.uid;

        int unixTime = CoreDesktop.Self.GetCurrentUnixTime();
        testClass_temp.timeDateUnix = unixTime;

        if (preset != null)
        {
            testClass_temp.treshhold = preset.threshold;
            testClass_temp.type1 = preset.channel1;
            testClass_temp.type2 = preset.channel2;
            testClass_temp.type3 = preset.channel3;
            testClass_temp.type4 = preset.channel4;
            testClass_temp.ampTime = preset.ampTime;
        }
        else
        {
            testClass_temp.treshhold = MainDataStorage.self.basicParamsData.treshhold;

            testClass_temp.type1 = MainDataStorage.self.basicParamsData.type1;
            testClass_temp.type2 = MainDataStorage.self.basicParamsData.type2;
            testClass_temp.type3 = MainDataStorage.self.basicParamsData.type3;
            testClass_temp.type4 = MainDataStorage.self.basicParamsData.type4;

            testClass_temp.ampTime = MainDataStorage.self.basicParamsData.ampTime;
        }

        // Local date and time parts are not zero-padded, so 9:05:03 is stored as 9:5:3.
        testClass_temp.startDate = 
            System.DateTime.Now.Year.ToString() + "." +
            System.DateTime.Now.Month.ToString() + "." +
            System.DateTime.Now.Day.ToString();

        testClass_temp.startTime =
            System.DateTime.Now.Hour.ToString() + ":" +
            System.DateTime.Now.Minute.ToString() + ":" +
            System.DateTime.Now.Second.ToString();


        TelvoMex.Sample temp_sample = new TelvoMex.Sample();

        temp_sample.ThresholdTimes = new DateTimeOffset?[4];
        // The user name is filled only when not over Bluetooth; otherwise it keeps the Sample's
        // default.
        if (!CoreDesktop.Self.isBluetooth)
        {
            temp_sample.User = MainDataStorage.self.progress.currentUser.username;
        }
        // Stamped in UTC, while startDate and startTime above use local time.
        temp_sample.DateTimeStart = DateTime.UtcNow;
        temp_sample.Id = testClass_temp.deviceID;
        temp_sample.Barcode = testClass_temp.cartridgeID;

        temp_sample.Points = new Point[0, 4];
        testClass_temp.sample = temp_sample;
        testClass_temp.cntPoints = 0;

        // An existing entry for this device is overwritten, so each uid holds only its latest
        // test.
        if (MainDataStorage.self.progress.gadgetDict.ContainsKey(el.uid))
        {
            MainDataStorage.self.progress.gadgetDict[el.uid] = testClass_temp;
        }
        else
        {
            MainDataStorage.self.progress.gadgetDict.Add(el.uid, testClass_temp);
        }

        return testClass_temp;
    }
}
