// Stand-in for NGUI: the controls UIInput, UIToggle, UIButton, UIDragDropItem, UIScrollView, UIScrollBar.
using System.Collections.Generic;
using UnityEngine;

public class UIInput : MonoBehaviour
{
    public List<EventDelegate> onChange = new List<EventDelegate>();
    public bool isSelected { get; set; }
    private string mValue = "";

    public string value
    {
        get { return mValue; }
        set { Set(value, true); }
    }

    // NGUI's Start restores a saved value and shows it in the label; there is neither here.
    public void Start()
    {
    }

    public void Set(string value, bool notify = true)
    {
        value = value ?? "";
        if (mValue == value) return;
        mValue = value;
        if (notify) EventDelegate.Execute(onChange);
    }
}

public class UIToggle : MonoBehaviour
{
    public List<EventDelegate> onChange = new List<EventDelegate>();
    private bool mValue;

    public bool value
    {
        get { return mValue; }
        set
        {
            if (mValue == value) return;
            mValue = value;
            EventDelegate.Execute(onChange);
        }
    }
}

public class UIButton : MonoBehaviour
{
    public bool isEnabled { get; set; } = true;
}

public class UIDragDropItem : MonoBehaviour
{
}

// Nothing is clipped or scrolled without rendering: these keep the calls working.
public class UIScrollView : MonoBehaviour
{
    public void ResetPosition()
    {
    }
}

public class UIScrollBar : MonoBehaviour
{
    public void ForceUpdate()
    {
    }
}
