/*
 * Renders the UI camera into its target texture, saves the result as a PNG in the temporary cache
 * folder and returns the file path. It also switches between two screens and fills the second
 * group of labels with the current user's details and today's date. PrepareImage and
 * PrepareImageTwo both take the picture through RTImage. The only differences are the filename
 * prefix and how failures are handled.
 */
using UnityEngine;
using System.IO;

public class ExportPage : MonoBehaviour
{
    public GameObject root;

    public Camera uiCam;
    public GameObject channel_red_parent, channel_yellow_parent, channel_blue_parent, channel_green_parent;

    public GraphDataLowLevel graph_red, graph_blue, graph_green, graph_yellow, graph_theshhold;

    public UILabel channel_red, channel_blue, channel_green, channel_yellow;

    public UILabel channelResult_red, channelResult_blue, channelResult_green, channelResult_yellow;

    public UILabel finalResult;

    public UILabel cartridgeName;
    public UILabel timeLabel;
    public TimeControl tcontrol;

    public GameObject noPointsLabel;
    public UILabel maxLabel;

    [Header("Corporate stuff")]
    public UILabel corp_curtime;
    public UILabel corp_name, corp_sex, corp_passport, corp_date_birth, corp_result, corp_time_swab, corp_address, corp_clinic, corp_doctor_name;

    public GameObject screen1;
    public GameObject screen2;


    /// <summary>
    /// Any exception is caught and logged, and the method then returns an empty string. Callers
    /// must treat an empty result as a failed save.
    /// </summary>
    public string PrepareImage()
    {
        string fileSaved = "";
        try
        {
            Texture2D image = RTImage(uiCam);
            byte[] bytes = image.EncodeToPNG();
            // Only the PNG bytes are kept, so the texture is destroyed at once. Without this, each
            // call would leave a new Texture2D in memory.
            Destroy(image);
            string fileName = "graphs_" + CoreDesktop.Self.GetCurrentUnixTime().ToString() + ".png";
            string fn = Path.Combine(Application.temporaryCachePath, fileName);
            File.WriteAllBytes(fn, bytes);
            fileSaved = fn;
        }
        catch
        {
            Debug.Log("Cant create PrepareImage");
        }
        return fileSaved;
    }

    /// <summary>
    /// Requires camera.targetTexture to be set, because its size drives both the read rectangle and
    /// the new texture.
    /// </summary>
    Texture2D RTImage(Camera camera)
    {
        // The Render Texture in RenderTexture.active is the one
        // that will be read by ReadPixels.
        float ratio = (float)Screen.width / (float)Screen.height;
		Debug.Log(ratio);
		// On a portrait screen, for example 1080x1920, the ratio is 0.5625, which becomes the
		// orthographic size. Any landscape or square screen uses 1.
		if (ratio < 1)
        {
            camera.orthographicSize = ratio;
        }
		else
		{
            camera.orthographicSize = 1;
		}
        // The active render texture is saved here and restored after the read, because ReadPixels
        // reads from whatever RenderTexture.active is at that moment.
        var currentRT = RenderTexture.active;
        RenderTexture.active = camera.targetTexture;

        // Render the camera's view.
        camera.Render();

        // Make a new texture and read the active Render Texture into it.
        Texture2D image = new Texture2D(camera.targetTexture.width, camera.targetTexture.height);
        image.ReadPixels(new Rect(0, 0, camera.targetTexture.width, camera.targetTexture.height), 0, 0);
        image.Apply();

        // Replace the original active Render Texture.
        RenderTexture.active = currentRT;
        return image;
    }

    /// <summary>
    /// Does the same work as PrepareImage but uses the "blank_" prefix and has no try/catch, so
    /// exceptions reach the caller.
    /// </summary>
    internal string PrepareImageTwo()
    {
        Texture2D image = RTImage(uiCam);
        byte[] bytes = image.EncodeToPNG();
        Destroy(image);
        string fileName = "blank_" + CoreDesktop.Self.GetCurrentUnixTime().ToString() + ".png";
        string fn = Path.Combine(Application.temporaryCachePath, fileName);
        File.WriteAllBytes(fn, bytes);

        return fn;

    }

    /// <summary>
    /// Exactly one of the two screens ends up active.
    /// </summary>
    internal void SetScreen(bool isFirst)
    {
        screen1.SetActive(isFirst);
        screen2.SetActive(!isFirst);

        // Labels are filled only when a user is present. Otherwise they keep whatever text they
        // had before.
        if(MainDataStorage.self.progress.currentUser != null)
        {
            corp_curtime.text = "";
            System.DateTime tempDateTime = TelvomexUtils.UnixTimestampToDateTime(CoreDesktop.Self.GetCurrentUnixTime());
            // Day and month are zero-padded to two digits. For example, day 5 of month 3 becomes
            // "03" and "05", giving year/03/05.
            string parsedDay = tempDateTime.Day.ToString();
            if (parsedDay.Length == 1)
            {
                parsedDay = '0' + parsedDay;
            }
            string parsedMonth = tempDateTime.Month.ToString();
            if (parsedMonth.Length == 1)
            {
                parsedMonth = '0' + parsedMonth;
            }
            corp_curtime.text = tempDateTime.Year.ToString() + '/' + parsedMonth + '/' + parsedDay;

            // Seven user fields are copied here. corp_result and corp_time_swab are left
            // unchanged.
            corp_name.text = MainDataStorage.self.progress.currentUser.fullName;
            corp_sex.text = MainDataStorage.self.progress.currentUser.gender;
            corp_passport.text = MainDataStorage.self.progress.currentUser.passport;
            corp_date_birth.text = MainDataStorage.self.progress.currentUser.date_of_birth;
            corp_address.text = MainDataStorage.self.progress.currentUser.clinic_address;
            corp_clinic.text = MainDataStorage.self.progress.currentUser.clinic_name;
            corp_doctor_name.text = MainDataStorage.self.progress.currentUser.doctors_name;          
        }

    }
}
