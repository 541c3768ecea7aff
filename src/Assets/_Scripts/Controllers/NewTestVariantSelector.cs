/*
 * Forwards three button clicks to the NewtestDesktop component on the CoreDesktop singleton; the
 * swab click always passes true.
 */
using TelvoMex;
using UnityEngine;

public class NewTestVariantSelector : MonoBehaviour
{
    public void ClickedSwab()
    {
        CoreDesktop.Self.GetComponent<NewtestDesktop>().ClickedSwab(true);
    }

    public void ClickedUtmVtm()
    {
        CoreDesktop.Self.GetComponent<NewtestDesktop>().ClickedUtmVtm();
    }

    public void ClickedMokrota()
    {
        CoreDesktop.Self.GetComponent<NewtestDesktop>().ClickedMokrota();
    }
}
