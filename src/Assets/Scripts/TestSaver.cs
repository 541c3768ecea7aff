/*
 * Exports a completed test to disk. PdfTest hides the side panel and buttons, shows a white
 * background and shifts the central panel. It then waits for the frame to finish, captures the
 * screen into a one-page A4 PDF under savePath/PDF, tries to open it, and restores the layout.
 * TestSaver.SaveTest fills the test's sample and writes it as a CSV through the shared CoreDesktop
 * samples collection. When LIS export applies, it also writes a LIS file through the
 * LisSerializerCSV singleton and a JSON file through SaveJSON, which fills JSONTestSample for
 * JsonUtility.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

/// <summary>
/// Flat record serialised by SaveJSON, with one name, result, Ct and point series for each channel;
/// suffixes 1 to 4 hold channels 0 to 3.
/// </summary>
public class JSONTestSample
{
    public string user;
    public string dateTimeStart;
    public string deviceId;
    public string testId;
    public int threshold;

    public string status;

    /// <summary>
    /// SaveJSON always writes these two as empty strings.
    /// </summary>
    public string LOT;
    public string manufDateTime;


    public string channel1_name;
    public string channel2_name;
    public string channel3_name;
    public string channel4_name;

    public int channel1_result;
    public int channel2_result;
    public int channel3_result;
    public int channel4_result;

    /// <summary>
    /// Whole minutes from the default DateTimeOffset value to the channel's threshold time; they
    /// stay 0 when that time can't be read.
    /// </summary>
    public int channel1_ct;
    public int channel2_ct;
    public int channel3_ct;
    public int channel4_ct;

    /// <summary>
    /// Each array has cntPoints entries, holding the curve's Y values truncated to int.
    /// </summary>
    public int[] channel1_points;
    public int[] channel2_points;
    public int[] channel3_points;
    public int[] channel4_points;

}

public class PdfTest : MonoBehaviour
{
    /// <summary>
    /// Prepare and Disable switch these between the capture layout and the normal layout, so all
    /// four must be assigned.
    /// </summary>
    [SerializeField] private GameObject leftPanel;
    [SerializeField] private GameObject centralPanel;
    [SerializeField] private GameObject white_bg;
    [SerializeField] private GameObject buttons;

    public void MakeScreenshot()
    {
        // A coroutine is used because the capture has to wait for the end of the frame, so this
        // call returns before the file exists.
        StartCoroutine(CaptureScreenshot());
    }

    private IEnumerator CaptureScreenshot()
    {
        // The layout is changed first so that the hidden panels and white background are already
        // drawn when the frame is read.
        Prepare();

        // Reading the screen is only complete after the frame has finished rendering, so pixels
        // are copied after this wait.
        yield return new WaitForEndOfFrame();


        Texture2D screenImage = new Texture2D(Screen.width, Screen.height);
        screenImage.ReadPixels(new Rect(0, 0, Screen.width, Screen.height), 0, 0);
        screenImage.Apply();

        var saveDir = Path.Combine(MainDataStorage.self.basicParamsData.savePath, "PDF");

        if (!Directory.Exists(saveDir))
            Directory.CreateDirectory(saveDir);


        // The file name is built from CoreDesktop's current Unix time; for example, 1234567890
        // gives data1234567890.pdf.
        var sampleName = "data" + CoreDesktop.Self.GetCurrentUnixTime().ToString() + ".pdf";
        var samplePath = Path.Combine(saveDir, sampleName);


        using (var fs = new FileStream(samplePath, FileMode.OpenOrCreate, FileAccess.Write))
        {
            // A4 page with left and right margins of 15 points, a top margin of 45 and a bottom
            // margin of 15.
            iTextSharp.text.Document doc = new iTextSharp.text.Document(iTextSharp.text.PageSize.A4, 15, 15, 45, 15);
            iTextSharp.text.pdf.PdfWriter writer = iTextSharp.text.pdf.PdfWriter.GetInstance(doc, fs);
            doc.Open();
            doc.NewPage();
            iTextSharp.text.Image img = iTextSharp.text.Image.GetInstance(screenImage.EncodeToPNG());
            // The scale percentage fits the image to the page width, less 4. For example, a
            // 1920-pixel image on the 595-point A4 width gives 30.99 - 4 = 26.99%, about 518
            // points wide, which is inside the 565 points between the margins.
            var ww = (doc.PageSize.Width / img.Width) * 100 - 4;
            img.ScalePercent(ww);
            doc.Add(img);
            // The document is closed before the writer so the page is finished before the output
            // ends; the using block then closes the stream.
            doc.Close();
            writer.Close();
        }
        // Only the PNG bytes were needed, so the texture is released here.
        Destroy(screenImage);


        Debug.Log(samplePath);

        // Any exception from opening the file is only logged, so the layout is still restored.
        try
        {
            Application.OpenURL(samplePath);
        }
        catch
        {
            Debug.Log("Cant open");
        }

        yield return new WaitForEndOfFrame();

        Disable();
    }

    private void Prepare()
    {
        leftPanel.SetActive(false);
        buttons.SetActive(false);
        white_bg.SetActive(true);
        // Shifts the central panel to local x -110, keeping its y and z.
        centralPanel.transform.localPosition = new Vector3(-110, centralPanel.transform.localPosition.y, centralPanel.transform.localPosition.z);
    }

    private void Disable()
    {
        leftPanel.SetActive(true);
        buttons.SetActive(true);
        white_bg.SetActive(false);
        // Sets the central panel's world-space x to 0, keeping its y and z.
        centralPanel.transform.position = new Vector3(0, centralPanel.transform.position.y, centralPanel.transform.position.z);
    }
}

/// <summary>
/// Holds no state of its own; paths, the user and the shared sample collection come from the
/// MainDataStorage and CoreDesktop singletons.
/// </summary>
public class TestSaver
{
    /// <summary>
    /// Writes indented JSON as UTF-16 (Encoding.Unicode) to samplePath, replacing any file there.
    /// It returns without writing when the test or its sample is null.
    /// </summary>
    public void SaveJSON(CompletedTests MyTest, string samplePath)
    {
        if (MyTest == null)
            return;

        if (MyTest.sample == null)
            return;


        var json = new JSONTestSample();
        json.user = MyTest.sample.User;
        // Converts the Unix start time to a date and formats it with the current culture.
        json.dateTimeStart = TelvomexUtils.UnixTimestampToDateTime(MyTest.timeDateUnix).ToString();
        json.status = MyTest.sample.Status.ToString();
        // The device id is telvomex_word and the manufacturer id joined by "^".
        json.deviceId = LinkShareController.telvomex_word + "^" + CoreDesktop.Self.GetManuf(MyTest.deviceID);
        // Null characters are stripped from the cartridge id.
        json.testId = MyTest.cartridgeID.Replace("\0", string.Empty);
        json.threshold = MyTest.treshhold;

        json.LOT = "";
        json.manufDateTime = "";

        var channel1 = TelvomexUtils.GetLisAnalizType(MyTest.type1);
        var channel2 = TelvomexUtils.GetLisAnalizType(MyTest.type2);
        var channel3 = TelvomexUtils.GetLisAnalizType(MyTest.type3);
        var channel4 = TelvomexUtils.GetLisAnalizType(MyTest.type4);

        json.channel1_name = channel1;
        json.channel2_name = channel2;
        json.channel3_name = channel3;
        json.channel4_name = channel4;


        string res = "";
        // Channels are indexed 0 to 3 here. int.Parse throws if a result isn't an integer string,
        // and that ends the whole save without writing a file.
        VirusChecker.GetChannelResultForLIS(MyTest, 0, out res);
        json.channel1_result = int.Parse(res);
        VirusChecker.GetChannelResultForLIS(MyTest, 1, out res);
        json.channel2_result = int.Parse(res);
        VirusChecker.GetChannelResultForLIS(MyTest, 2, out res);
        json.channel3_result = int.Parse(res);
        VirusChecker.GetChannelResultForLIS(MyTest, 3, out res);
        json.channel4_result = int.Parse(res);

        // These zeros stay in place whenever reading a threshold time throws, for example when the
        // entry is null or the list is short; the empty catches swallow the error.
        json.channel1_ct = 0;
        json.channel2_ct = 0;
        json.channel3_ct = 0;
        json.channel4_ct = 0;


        try
        {
            // Subtracting the zero DateTimeOffset gives the time since that instant. For example,
            // a value 25.8 minutes after it casts to 25.
            json.channel1_ct = (int)(MyTest.sample.ThresholdTimes[0].Value - new DateTimeOffset()).TotalMinutes;
        }
        catch
        {

        }

        try
        {
            json.channel2_ct = (int)(MyTest.sample.ThresholdTimes[1].Value - new DateTimeOffset()).TotalMinutes;
        }
        catch
        {

        }


        try
        {
            json.channel3_ct = (int)(MyTest.sample.ThresholdTimes[2].Value - new DateTimeOffset()).TotalMinutes;
        }
        catch
        {

        }


        try
        {
            json.channel4_ct = (int)(MyTest.sample.ThresholdTimes[3].Value - new DateTimeOffset()).TotalMinutes;
        }
        catch
        {

        }

        // Points is indexed [point, channel]. If it has fewer rows than cntPoints, the loop throws
        // and nothing is written.
        json.channel1_points = new int[MyTest.cntPoints];
        json.channel2_points = new int[MyTest.cntPoints];
        json.channel3_points = new int[MyTest.cntPoints];
        json.channel4_points = new int[MyTest.cntPoints];


        for (int i = 0; i < MyTest.cntPoints; i++)
        {
            json.channel1_points[i] = (int)MyTest.sample.Points[i, 0].Y;
            json.channel2_points[i] = (int)MyTest.sample.Points[i, 1].Y;
            json.channel3_points[i] = (int)MyTest.sample.Points[i, 2].Y;
            json.channel4_points[i] = (int)MyTest.sample.Points[i, 3].Y;
        }



        Debug.Log(JsonUtility.ToJson(json, true));

        // The JSON is produced a second time for the file; the logged copy is the same text.
        File.WriteAllText(samplePath, JsonUtility.ToJson(json, true), Encoding.Unicode);
    }


    /// <summary>
    /// Fills MyTest.sample from the test record and writes it as a CSV under savePath, then
    /// optionally shows the saved path on the label. If the app isn't on Bluetooth, LIS export is
    /// enabled and needLisSave is true, it also writes LIS and JSON copies. A null test or sample
    /// only logs and shows an error on the label.
    /// </summary>
    public void SaveTest(bool needLisSave = false, TweenAlpha savedToPathLabel = null, CompletedTests MyTest = null)
    {
        if (MyTest?.sample != null)
        {
            // needCheck is true only when dictOfType maps this test id to 1; it selects the fixed
            // channel layout below.
            var needCheck = false;

            if (CoreDesktop.Self.dictOfType.ContainsKey(MyTest.id))
            {
                if (CoreDesktop.Self.dictOfType[MyTest.id] == 1)
                    needCheck = true;
            }


            // Finished is the default and is replaced only for error, in-progress and user-aborted
            // tests.
            MyTest.sample.Status = TelvoMex.SampleStatus.Finished;

            if (MyTest.status == CompletedTests.TestStatus.error)
                MyTest.sample.Status = TelvoMex.SampleStatus.Error;
            else if (MyTest.status == CompletedTests.TestStatus.in_progress)
                MyTest.sample.Status = TelvoMex.SampleStatus.Progress;
            else if (MyTest.status == CompletedTests.TestStatus.user_aborted)
                MyTest.sample.Status = TelvoMex.SampleStatus.Cancelled;


            MyTest.sample.DateTimeStart = TelvomexUtils.UnixTimestampToDateTime(MyTest.timeDateUnix);
            MyTest.sample.Id = CoreDesktop.Self.GetManuf(MyTest.deviceID);
            MyTest.sample.Barcode = MyTest.cartridgeID.Replace("\0", string.Empty);
            // A fresh four-slot array replaces any channels the sample already had.
            MyTest.sample.Channels = new TelvoMex.ChannelType[4];

            MyTest.sample.Threshold = MyTest.treshhold;


            if (!needCheck)
            {
                MyTest.sample.Channels[0] = TelvomexUtils.AnalizTypeToSampleParam(MyTest.type1);
                MyTest.sample.Channels[1] = TelvomexUtils.AnalizTypeToSampleParam(MyTest.type2);
                MyTest.sample.Channels[2] = TelvomexUtils.AnalizTypeToSampleParam(MyTest.type3);
                MyTest.sample.Channels[3] = TelvomexUtils.AnalizTypeToSampleParam(MyTest.type4);
            }
            else
            {
                // Tests of type 1 always get IPC and Covid19 on the first two channels, with the
                // other two set to none.
                MyTest.sample.Channels[0] = TelvoMex.ChannelType.IPC;
                MyTest.sample.Channels[1] = TelvoMex.ChannelType.Covid19;


                MyTest.sample.Channels[2] = TelvoMex.ChannelType.none;
                MyTest.sample.Channels[3] = TelvoMex.ChannelType.none;
            }



            // A current user must be set, or this throws before anything is written.
            MyTest.sample.User = MainDataStorage.self.progress.currentUser.username;


            // Builds the time stamp. The day is not padded, while month, hour, minute and second
            // get a leading zero from GetDateZero; for example, day 5, month 3, hour 9, minute 7,
            // second 3 gives 5-03-<year>_09-07-03.
            string sampleName_dt = MyTest.sample.DateTimeStart.Value.Day.ToString() + "-" + GetDateZero(MyTest.sample.DateTimeStart.Value.Month)  + MyTest.sample.DateTimeStart.Value.Month.ToString() + "-" +
                MyTest.sample.DateTimeStart.Value.Year.ToString()
                + "_" + GetDateZero(MyTest.sample.DateTimeStart.Value.Hour) + MyTest.sample.DateTimeStart.Value.Hour.ToString() + "-" + GetDateZero(MyTest.sample.DateTimeStart.Value.Minute) + MyTest.sample.DateTimeStart.Value.Minute.ToString() + "-" + GetDateZero(MyTest.sample.DateTimeStart.Value.Second) + MyTest.sample.DateTimeStart.Value.Second.ToString();

            // If the barcode holds any character not allowed in file names, the barcode part is
            // left out of every file name below.
            var cartrigeId = (MyTest.sample.Barcode).ToString() + "_";
            if (cartrigeId.IndexOfAny(Path.GetInvalidFileNameChars()) != -1)
            {
                cartrigeId = "";
                Debug.Log(":: Error! Cant use cartridge id in filename");
            }

            // The name has the form IPCResult_<barcode>_<sample id>_<stamp>.csv.
            var sampleName_csv = "IPCResult_" + cartrigeId + MyTest.sample.Id + "_" + sampleName_dt + ".csv";

            // Type-1 tests use the MiniCube_ prefix instead.
            if (CoreDesktop.Self.dictOfType.ContainsKey(MyTest.id))
            {
                if (CoreDesktop.Self.dictOfType[MyTest.id] == 1)
                    sampleName_csv = "MiniCube_" + cartrigeId + MyTest.sample.Id + "_" + sampleName_dt + ".csv";
            }

            var savePath = MainDataStorage.self.basicParamsData.savePath;
            Debug.Log("sampleNameCSV = " + sampleName_csv);
            if (!Directory.Exists(savePath))
                Directory.CreateDirectory(savePath);

            // Clearing the collection first and adding only this sample makes it the single entry
            // when Serialize runs to FilePath.
            CoreDesktop.Self.samples.Clear();
            CoreDesktop.Self.samples.Add(MyTest.sample);
            CoreDesktop.Self.samples.FilePath = Path.Combine(new string[] { MainDataStorage.self.basicParamsData.savePath, sampleName_csv });
            CoreDesktop.Self.samples.Serialize();


            Debug.Log("Saving to " + CoreDesktop.Self.samples.FilePath);

            // After writing, the sample is taken back out of the shared collection's Instances.
            CoreDesktop.Self.samples.Instances.Remove(MyTest.sample);


            // The label is shown and its tween played forward and then reset, and the text shows
            // the localized "Saved" word with the written path.
            if (savedToPathLabel != null)
            {
                savedToPathLabel.gameObject.SetActive(true);
                savedToPathLabel.PlayForward();
                savedToPathLabel.ResetToBeginning();


                savedToPathLabel.GetComponent<UILabel>().text = Localization.Get("Saved", true) + ": " + CoreDesktop.Self.samples.FilePath;

            }
            // LIS and JSON copies are written only when the app isn't on Bluetooth, exportToLis is
            // on and the caller passed needLisSave.
            if (!CoreDesktop.Self.isBluetooth)
            {
                if (MainDataStorage.self.basicParamsData.exportToLis)
                {
                    if (needLisSave)
                    {
                        Debug.Log(":::Exporting to LIMS");
                        // savePath is reused here as the LIMS folder.
                        savePath = Path.Combine(MainDataStorage.self.basicParamsData.savePath, "LIMS");
                        var savePathJSON = Path.Combine(MainDataStorage.self.basicParamsData.savePath, "JSON");
                        if (!Directory.Exists(savePath))
                            Directory.CreateDirectory(savePath);

                        if (!Directory.Exists(savePathJSON))
                            Directory.CreateDirectory(savePathJSON);

                        // LIS and JSON names always use the IPCResult_ prefix, even for MiniCube
                        // tests. The extension comes from the singleton; when the singleton is
                        // null, ?. gives null and nothing is appended.
                        var sampleName_csv_lis_ = "IPCResult_" + cartrigeId + MyTest.sample.Id + "_" + sampleName_dt;
                        var sampleName_csv_lis = sampleName_csv_lis_ + LisSerializerCSV.self?.Extension;

                        var sampleName_json_lis = sampleName_csv_lis_ + ".json";


                        var samplePath_lis = Path.Combine(new string[] { savePath, sampleName_csv_lis });
                        var samplePath_json = Path.Combine(new string[] { savePathJSON, sampleName_json_lis });

                        if (LisSerializerCSV.self != null)
                        {
                            // The singleton reads the test from this field during Serialize. The
                            // field is cleared afterwards even when serialising fails, because the
                            // catch only logs.
                            LisSerializerCSV.self.test = MyTest;
                            try
                            {
                                LisSerializerCSV.self.Serialize(samplePath_lis);
                            } catch
                            {
                                Debug.Log("::ERROR cant serialize LIS");
                            }
                            LisSerializerCSV.self.test = null;
                        }
                        else
                            Debug.Log(":::ERROR! Cant save to LIMS - singleton not inited");



                        // The JSON copy is written whether or not the LIS file could be written.
                        SaveJSON(MyTest, samplePath_json);
                    }
                    else
                    {
                        // needLisSave was false.
                        Debug.Log("::No need to save to lis - already saved!");
                    }
                }
            }
        }
        else
        {
            Debug.Log("Can't save file! no sample data");
            if (savedToPathLabel != null)
            {
                savedToPathLabel.gameObject.SetActive(true);
                savedToPathLabel.PlayForward();
                savedToPathLabel.ResetToBeginning();
                // The error text shows whatever FilePath the shared collection last held, not a
                // path for this test.
                savedToPathLabel.GetComponent<UILabel>().text = Localization.Get("Error", true) + ":" + " " + CoreDesktop.Self.samples.FilePath;
            }
        }
    }

    /// <summary>
    /// Returns the leading zero used for two-digit fields: 7 gives "0" so the output reads "07",
    /// while 12 gives "" and stays "12".
    /// </summary>
    string GetDateZero(int val)
    {
        if (val < 10)
            return "0";
        return "";
    }
}
