/*
 * Lets the user turn debug mode on or off from the options header. The toggle only responds to a
 * header click made while Left Ctrl, Left Shift and A are held. If debug is already on, the toggle
 * event fires at once; otherwise a password field opens and EXT_SubmitPassword fires the event
 * when the code matches.
 */
using System.Collections;
using UnityEngine;

public class DebugModeEnabler : MonoBehaviour
{
    [SerializeField] private UIInput passwordField;
    private WaitForEndOfFrame waitForEndOfFrame = new WaitForEndOfFrame();
    /// <summary>
    /// Cleared when the shortcut is accepted and set back by ClickEnabler about 0.1 seconds later,
    /// so repeated header events in that window are ignored.
    /// </summary>
    private bool canClick = true;

    private void OnEnable()
    {
        MainEventManager.onClickedOptionsName += ClickedOptionsHeader;
        passwordField.gameObject.SetActive(false);
        StartCoroutine(ClickEnabler());
    }

    private void ClickedOptionsHeader()
    {
        if (!canClick)
        {
            return;
        }

        print("DebugModeEnabler:::ClickedOptionsHeader");
        if (Input.GetKey(KeyCode.LeftControl) && Input.GetKey(KeyCode.LeftShift) && Input.GetKey(KeyCode.A))
        {
            canClick = false;
            if (OptionsDesktop.isDebug)
            {
                MainEventManager.onEnableDisableDebug?.Invoke();
            }
            else
            {
                passwordField.gameObject.SetActive(true);
                passwordField.value = "????";
            }
        }
    }

    private IEnumerator ClickEnabler()
    {
        while (true)
        {
            if (!canClick)
            {
                // Waits 0.1 seconds and then re-arms; otherwise the loop just yields every frame.
                yield return new WaitForSeconds(0.1f);
                canClick = true;
            }
            yield return waitForEndOfFrame;
        }
    }

    public void EXT_SubmitPassword()
    {
        // A match hides the field and toggles debug; any other entry resets the field to its
        // placeholder.
        if (passwordField.value == "0011")
        {
            passwordField.gameObject.SetActive(false);
            MainEventManager.onEnableDisableDebug?.Invoke();
        }
        else
        {
            passwordField.value = "????";
        }
    }
}
