/*
 * Shows finalButton with a scale tween and hides it again after five seconds. A repeated click
 * restarts that countdown instead of stacking timers.
 */
using UnityEngine;

public class ConfirmButtonScript : MonoBehaviour
{
    public GameObject finalButton;

    public void ClickedButton()
    {
        CancelInvoke("HideButton");

        finalButton.SetActive(true);
        finalButton.GetComponent<TweenScale>().PlayForward();
        finalButton.GetComponent<TweenScale>().ResetToBeginning();

        Invoke("HideButton", 5f);
    }

    public void HideButton()
    {
        CancelInvoke("HideButton");
        finalButton.SetActive(false);
    }
}
