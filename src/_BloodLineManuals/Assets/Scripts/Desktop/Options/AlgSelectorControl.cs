using UnityEngine;

// Shows the selected smoothing algorithm (its number) in the options.
public class AlgSelectorControl : MonoBehaviour
{
    public UILabel label;

    public void Set(int algorithm)
    {
        label.text = (algorithm + 1).ToString();
    }
}
