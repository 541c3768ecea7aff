/*
 * Exposes a serialized array of WizardElement slides, set in the inspector, through a read-only
 * property.
 */
using UnityEngine;

public class WizardVariant : MonoBehaviour
{
    [SerializeField] WizardElement[] slides;

    public WizardElement[] Slides { get => slides; }
}
