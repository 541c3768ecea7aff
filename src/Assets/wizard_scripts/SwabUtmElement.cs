/*
 * Stores one WizardSelectableElements value, serialized for the Unity inspector, on its
 * GameObject.
 */
using UnityEngine;

public class SwabUtmElement : MonoBehaviour
{
    public SwabUtmSelector.WizardSelectableElements wizElement;
}
