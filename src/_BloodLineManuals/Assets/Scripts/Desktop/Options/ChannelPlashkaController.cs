using UnityEngine;

// The analysis picker of one channel in the options: previous/next through the analysis types.
public class ChannelPlashkaController : MonoBehaviour
{
    public UILabel label;

    private CompletedTests.AnalizType current;

    public void SetCurrent(CompletedTests.AnalizType type)
    {
        current = type;
        SelectedDeviceHelpers.SetTypeNameLabel(current, label);
    }

    public CompletedTests.AnalizType GetCurrent()
    {
        return current;
    }

    public void ClickedNext()
    {
        SetCurrent((CompletedTests.AnalizType)(((int)current + 1) % 10));
    }

    public void ClickedPrev()
    {
        SetCurrent((CompletedTests.AnalizType)(((int)current + 9) % 10));
    }
}
