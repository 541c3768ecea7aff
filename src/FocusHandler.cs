/*
 * Shows greyScreen when the application loses focus; regaining focus does not hide it, only
 * ClickedFocus does.
 */
using UnityEngine;

public class FocusHandler : MonoBehaviour
{
    public GameObject greyScreen;

    void OnApplicationFocus(bool hasFocus)
    {
        if (hasFocus == false)
        {
            greyScreen.SetActive(true);
        }
    }

    public void ClickedFocus()
    {
        greyScreen.SetActive(false);
    }
}
