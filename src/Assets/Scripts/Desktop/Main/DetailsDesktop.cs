using System;
using System.Collections.Generic;
using System.IO;
using TelvoMex;
using UnityEngine;

// The details of one test: its data, results and curves; PDF, e-mail, share, save and delete.
public class DetailsDesktop : MonoBehaviour, IDetailsDesktop
{
    /// <summary>
    /// Shared by every instance and kept between openings, so the raw/processed choice carries over
    /// to the next test shown and into the PDF.
    /// </summary>
    public static bool isRaw;

    public UILabel sampleLabel;
    public UILabel dateLabel;
    public UILabel deviceLabel;
    public UILabel[] channelLabels;
    public UILabel[] resultLabels;
    public GameObject chartsPanel;
    public GraphDataLowLevel[] graphs;
    public GraphDataLowLevel thresholdGraph;
    public TimeControl tcontrol;
    public ExportPage exportPage;
    public UILabel savedLabel;

    private CompletedTests test;
    /// <summary>
    /// One flag per channel, indexed by DifferentData.var1, which must be 0 to 3.
    /// </summary>
    private readonly bool[] visible = { true, true, true, true };

    // showAllCurves: a newly opened screen shows every curve; an open one keeps the legends' choice.
    public void Init(CompletedTests myTest, bool showAllCurves = true)
    {
        test = myTest;
        if (showAllCurves)
            for (int i = 0; i < visible.Length; i++)
                visible[i] = true;
        sampleLabel.text = test.cartridgeID;
        dateLabel.text = TelvomexUtils.UnixTimestampToDateTime(test.timeDateUnix).ToString("yyyy.MM.dd HH:mm");
        deviceLabel.text = CoreDesktop.Self.GetManuf(test.deviceID ?? "");
        savedLabel.text = "";
        Draw();
    }

    public void Hide()
    {
        CoreDesktop.Self.detailsScreen.SetActive(false);
        // Outside Bluetooth mode the screen state is left unchanged.
        if (CoreDesktop.Self.isBluetooth)
            CurrentStateManager.self.CurrentState = CoreDesktop.Self.isConnected
                ? CurrentStateManager.ScreenState.SelectedDevice
                : CurrentStateManager.ScreenState.Connection;
    }

    public void CallHidePanel()
    {
        Hide();
    }

    public void ChartsButtonClicked()
    {
        chartsPanel.SetActive(!chartsPanel.activeSelf);
    }

    public void ClickedRawData()
    {
        isRaw = !isRaw;
        Draw();
    }

    public void ClickedLegend(DifferentData info)
    {
        visible[info.var1] = !visible[info.var1];
        Draw();
    }

    public void ClickedPDF()
    {
        string path = MakePdf();
        // An empty path means the first export image failed and no PDF was written.
        if (path != "")
            savedLabel.text = Localization.Get("Saved") + ": " + path;
    }

    public void ClickedEmail()
    {
        string subject = LinkShareController.telvomex_word + " " + test.cartridgeID;
        // Subject and body are escaped so that spaces, line breaks and '&' in the results do not
        // split the mailto query; the address is inserted as it is.
        Application.OpenURL("mailto:" + MainDataStorage.self.basicParamsData.doctors_email + "?subject="
                            + Uri.EscapeDataString(subject) + "&body=" + Uri.EscapeDataString(ResultsText()));
    }

    public void ClickedShareMobile()
    {
        string path = MakePdf();
        if (path != "")
            new NativeShare().AddFile(path).Share();
    }

    public void ClickedSharPointsMobile()
    {
        string path = ClickedSaveResultsBluetooth(Application.temporaryCachePath);
        if (path != "")
            new NativeShare().AddFile(path).Share();
    }

    // Writes the test as a results CSV into altPath (or the save folder) and returns the file path.
    public string ClickedSaveResultsBluetooth(string altPath)
    {
        Sample sample = test.sample;
        // Without a sample nothing is written and "" is returned; every caller checks for "".
        if (sample == null)
            return "";
        string dir = string.IsNullOrEmpty(altPath) ? MainDataStorage.self.basicParamsData.savePath : altPath;
        Directory.CreateDirectory(dir);
        sample.DateTimeStart = TelvomexUtils.UnixTimestampToDateTime(test.timeDateUnix);
        sample.Id = CoreDesktop.Self.GetManuf(test.deviceID ?? "");
        sample.Barcode = (test.cartridgeID ?? "").Replace("\0", string.Empty);
        sample.Threshold = test.treshhold;
        // Any status other than these three is exported as Finished.
        sample.Status = test.status == CompletedTests.TestStatus.error ? SampleStatus.Error
            : test.status == CompletedTests.TestStatus.in_progress ? SampleStatus.Progress
            : test.status == CompletedTests.TestStatus.user_aborted ? SampleStatus.Cancelled : SampleStatus.Finished;
        sample.User = MainDataStorage.self.progress.currentUser?.username;
        sample.Channels = new[] { TelvomexUtils.AnalizTypeToSampleParam(test.type1), TelvomexUtils.AnalizTypeToSampleParam(test.type2),
            TelvomexUtils.AnalizTypeToSampleParam(test.type3), TelvomexUtils.AnalizTypeToSampleParam(test.type4) };

        string path = Path.Combine(dir, "IPCResult_" + FileName() + ".csv");
        Samples samples = CoreDesktop.Self.samples;
        // The shared collection is emptied so that the file holds only this test. The sample is
        // then taken out of Instances so that the collection does not keep it.
        samples.Clear();
        samples.Add(sample);
        samples.FilePath = path;
        samples.Serialize();
        samples.Instances.Remove(sample);
        savedLabel.text = Localization.Get("Saved") + ": " + path;
        return path;
    }

    public void DeleteElement()
    {
        // This also removes entries with the same device and timestamp, so duplicate copies of the
        // test go too.
        MainDataStorage.self.progress.completedTests.RemoveAll(t => t == test || (t.deviceID == test.deviceID && t.timeDateUnix == test.timeDateUnix));
        MainDataStorage.self.SaveGameProgress();
        GetComponent<MainMenuDesktop>().RecalculateArchiveMarkButton();
        Hide();
    }

    public void SwipeDetector_OnSwipe(SwipeData data)
    {
        if (data.Direction == SwipeDirection.Right)
        {
            // Turning detection off keeps the same swipe from acting again while the screen
            // closes.
            SwipeDetector.canDetect = false;
            Hide();
        }
    }

    private void Draw()
    {
        FillPage(channelLabels, resultLabels, graphs, thresholdGraph, tcontrol);
    }

    private void FillPage(UILabel[] names, UILabel[] results, GraphDataLowLevel[] curves, GraphDataLowLevel threshold, TimeControl time)
    {
        CompletedTests.AnalizType[] types = { test.type1, test.type2, test.type3, test.type4 };
        Sample sample = test.sample;
        Point[,] points = sample != null ? sample.Points : null;
        int count = points != null ? points.GetLength(0) : 0;
        // The scale starts at the threshold so the threshold line stays on the chart. With a
        // threshold of 120, visible peaks of 300 give 300 and peaks of 80 give 120.
        float max = test.treshhold;
        for (int i = 0; i < 4; i++)
        {
            SelectedDeviceHelpers.SetTypeNameLabel(types[i], names[i]);
            results[i].text = sample != null && sample.States != null && sample.States.Length > i
                ? SelectedDeviceHelpers.GetResultByEnum(sample.States[i], sample.States[0], types[i]) : "";
            // Without a preset every channel is drawn, even one of type none. Hidden curves still
            // get their data but do not raise the scale.
            bool show = count > 0 && visible[i] && (test.preset == null || types[i] != CompletedTests.AnalizType.none);
            curves[i].gameObject.SetActive(show);
            curves[i].SetMaxPoints(count);
            float m = curves[i].SetData(points, i, count, isRaw, false);
            if (show)
                max = Mathf.Max(max, m);
        }
        // A single row whose first channel holds the threshold, drawn as a flat line over count
        // points.
        Point[,] line = { { new Point { Y = test.treshhold }, new Point(), new Point(), new Point() } };
        threshold.gameObject.SetActive(count > 0);
        threshold.SetData(line, 0, count, isRaw, true);
        // Finalizing only after every channel has set max puts all curves and the threshold on one
        // scale.
        foreach (GraphDataLowLevel curve in curves)
            curve.FinalizeData(max);
        threshold.FinalizeData(max);
        time.SetTime(count);
    }

    // The export page (results; the corporate page too in corporate mode) as PNGs, put into a PDF under savePath/PDF.
    private string MakePdf()
    {
        ExportPage page = exportPage;
        page.cartridgeName.text = test.cartridgeID;
        page.timeLabel.text = dateLabel.text;
        // The export page reuses the screen's visible flags and isRaw, so the PDF shows what the
        // screen shows.
        FillPage(new[] { page.channel_red, page.channel_yellow, page.channel_blue, page.channel_green },
                 new[] { page.channelResult_red, page.channelResult_yellow, page.channelResult_blue, page.channelResult_green },
                 new[] { page.graph_red, page.graph_yellow, page.graph_blue, page.graph_green }, page.graph_theshhold, page.tcontrol);

        var images = new List<string>();
        page.SetScreen(true);
        images.Add(page.PrepareImage());
        if (MainDataStorage.self.basicParamsData.isCorporate)
        {
            page.SetScreen(false);
            images.Add(page.PrepareImageTwo());
        }
        // Only the first image is checked; a failed second page still reaches the PDF step.
        if (images[0] == "")
            return "";

        string dir = Path.Combine(MainDataStorage.self.basicParamsData.savePath, "PDF");
        Directory.CreateDirectory(dir);
        string path = Path.Combine(dir, "IPCResult_" + FileName() + ".pdf");
        using (var fs = new FileStream(path, FileMode.Create, FileAccess.Write))
        {
            // A4 with margins of 15 left, 15 right, 45 top and 15 bottom points.
            var doc = new iTextSharp.text.Document(iTextSharp.text.PageSize.A4, 15, 15, 45, 15);
            var writer = iTextSharp.text.pdf.PdfWriter.GetInstance(doc, fs);
            doc.Open();
            foreach (string image in images)
            {
                doc.NewPage();
                var img = iTextSharp.text.Image.GetInstance(File.ReadAllBytes(image));
                // The image is fitted to the page width, then reduced by 4 percentage points. For
                // a 595 pt page and a 1190 px image this gives 50 - 4 = 46%.
                img.ScalePercent(doc.PageSize.Width / img.Width * 100 - 4);
                doc.Add(img);
            }
            // The document is closed before the writer, and both before the using block closes the
            // stream.
            doc.Close();
            writer.Close();
        }
        return path;
    }

    private string FileName()
    {
        string name = (test.cartridgeID ?? "").Replace("\0", string.Empty);
        // A cartridge ID with any character not allowed in a file name is dropped as a whole,
        // which leaves "_device_timestamp".
        if (name.IndexOfAny(Path.GetInvalidFileNameChars()) != -1)
            name = "";
        return name + "_" + CoreDesktop.Self.GetManuf(test.deviceID ?? "") + "_" + test.timeDateUnix;
    }

    private string ResultsText()
    {
        // This uses the label texts as displayed, so the mail carries the current language and
        // raw/processed results.
        string text = sampleLabel.text + "\n" + dateLabel.text + "\n" + deviceLabel.text + "\n";
        for (int i = 0; i < 4; i++)
            text += channelLabels[i].text + ": " + resultLabels[i].text + "\n";
        return text;
    }
}
