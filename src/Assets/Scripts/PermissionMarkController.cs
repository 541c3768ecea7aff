/*
 * Shows the masker object while the toggle is off and hides it while the toggle is on, starting
 * with the toggle off and the mask shown; the change handler is subscribed only while the
 * component is enabled.
 */
using UnityEngine;

public class PermissionMarkController : MonoBehaviour
{

    [SerializeField] private GameObject masker;

    [SerializeField] private UIToggle togglik;

    private EventDelegate ev;

    public void Awake()
    {
        togglik.value = false;
        masker.SetActive(true);

        // A single delegate instance is kept so that OnDisable removes the same entry that
        // OnEnable added.
        ev = new EventDelegate(ClickedTogglik);
    }

    public void OnEnable()
    {
        togglik.onChange.Add(ev);
    }

    public void ClickedTogglik()
    {
        masker.SetActive(!togglik.value);
    }

    public void OnDisable()
    {
        try
        {
            togglik.onChange.Remove(ev);
        }
        catch
        {

        }
    }

}
