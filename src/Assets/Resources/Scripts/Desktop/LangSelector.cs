/*
 * Shows a language key as a localized label through Init, and on click makes that key the current
 * language and saves the data version.
 */
using UnityEngine;

public class LangSelector : MonoBehaviour
{
    internal string myLang;
    public UILabel txt;

    public void ClickedSelectLang()
    {
        Debug.Log("Clicked " + myLang + " language");

        Localization.language = myLang;
        
        MainDataStorage.self.SaveDataVersion();
    }

    internal void Init(string item)
    {
        txt.text = Localization.Get(item, true);
        myLang = item;
    }
}
