/*
 * Broadcasts a click, tagged with this component's serialized click kind, to all listeners on the
 * shared static callback.
 */
using System;
using UnityEngine;

public class OptionsClicker : MonoBehaviour
{
    public static Action<ClickType> onClickAction;

    [SerializeField] private ClickType clickType;

    public void Clicked()
    {
        // With no subscriber the click is ignored.
        onClickAction?.Invoke(clickType);
    }

    public enum ClickType
    {
        Default_key,
        Close_panel,
        Save_new_key,
        Apply_manual_mode,
        Show_manual_mode_panel
    }
}
