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

        togglik.onChange.Add(new EventDelegate(ClickedTogglik));
    }

    public void ClickedTogglik()
    {
        masker.SetActive(!togglik.value);
    }

    public void OnDisable()
    {
        try
        {
            togglik.onChange.RemoveAt(0);
        }
        catch
        {

        }
    }

}
