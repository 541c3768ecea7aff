/*
 * Component whose OnClick invokes MainEventManager's options-name callback, if one is attached,
 * when its type is the options header.
 */
using UnityEngine;
using UnityEngine.EventSystems;

public class ClickHandler : MonoBehaviour
{
    public enum ClickType
    {
        clicked_options_header
    }

    public ClickType curType;

    public void OnClick()
    {
        if (curType == ClickType.clicked_options_header)
        {
            MainEventManager.onClickedOptionsName?.Invoke();
        }
    }
}
