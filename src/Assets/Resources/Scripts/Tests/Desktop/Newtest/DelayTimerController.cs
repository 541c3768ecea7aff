using UnityEngine;

// A countdown shown on pausable wizard slides; the wizard does not go on while it runs.
public class DelayTimerController : MonoBehaviour
{
    public static bool isDelayTimerWorking;
    public UILabel timerLabel;

    private float endTime;

    public void Show(float seconds)
    {
        endTime = Time.time + seconds;
        isDelayTimerWorking = true;
        gameObject.SetActive(true);
        Update();
    }

    public void Hide()
    {
        isDelayTimerWorking = false;
        gameObject.SetActive(false);
    }

    void Update()
    {
        float left = endTime - Time.time;
        if (left <= 0f)
        {
            Hide();
            return;
        }
        timerLabel.text = Mathf.CeilToInt(left).ToString();
    }
}
