/*
 * Shows and changes the folder where results are saved. Init prints the stored save path and,
 * below it, a LIMS subfolder under that path. ClickedSet opens a native folder picker that starts
 * at the stored path.
 */
using Crosstales.FB;
using System.IO;
using UnityEngine;



public class SetFolderDesktop : MonoBehaviour
{
    public UILabel path;

    public void Init()
    {
        path.text = MainDataStorage.self.basicParamsData.savePath + "\n" + Localization.Get("lims") + ":" + Path.Combine(MainDataStorage.self.basicParamsData.savePath, "LIMS");
    }

    enum CurPlatform
    {
        win,
        macos
    }


    public void ClickedSet()
    {
        string path = FileBrowser.Instance.OpenSingleFolder(LinkShareController.telvomex_word+" Results", MainDataStorage.self.basicParamsData.savePath);
        // An empty string from the picker leaves the stored path and the label unchanged; any
        // other result is saved and shown.
        if(path.Length > 0)
        {
            MainDataStorage.self.basicParamsData.savePath = path;
            MainDataStorage.self.SaveDataVersion();
            Init();
        }
    }

    private string WriteResult(string[] paths)
    {
        if (paths.Length == 0)
        {
            return "";
        }

        return paths[0];
    }
}
