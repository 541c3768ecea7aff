/*
 * Starts and stops tests on every gadget of every cluster column. Stopping takes two clicks: the
 * first shows a confirm button for three seconds, and only the confirm click stops the running
 * tests. If the timer runs out first, CloseConfirmButton hides the confirm button and replays the
 * stop button's width tween.
 */
using UnityEngine;

// Класс управляет запуском и остановкой тестов
public class ClusterStartStop : MonoBehaviour, IClusterStartStop
{
    private ClusterDesktop cd;

    public void Init(ClusterDesktop _cd)
    {
        Debug.Log("Initing start-stop class");
        cd = _cd;
    }

    #region buttons
    // При нажатии на кнопку СТАРТ
    public void ClickedStartAll()
    {
        cd.bStartAll.SetActive(false);

        for (int i = 0; i < cd.clusters.Length; ++i)
        {
            foreach (GadgetElement gadget in cd.clusters[i].gadgets)
            {
                // A test starts only on an online gadget in Ready state whose current test has a
                // cartridge ID that is neither null nor empty.
                if (gadget.isOnline && gadget.CurTest != null && gadget.deviceStatus.status == TelvoMex.DeviceStatus.Ready &&
                    gadget.CurTest.cartridgeID != "" && gadget.CurTest.cartridgeID != null)
                {
                    // ampTime is multiplied by 60 before it is passed; for example, 40 gives 2400.
                    CoreDesktop.Self.StartTest(gadget, gadget.CurTest.ampTime * 60);
                }
            }
        }
    }

    // При нажатии на кнопку СТОП
    public void ClickedStopAll()
    {
        cd.bConfirmStopAll.SetActive(true);
        cd.bConfirmStopAll.GetComponent<TweenWidth>().PlayForward();
        cd.bConfirmStopAll.GetComponent<TweenWidth>().ResetToBeginning();

        // Cancelling first restarts the three-second timer on each click, so an earlier timer
        // can't close the button sooner.
        CancelInvoke("CloseConfirmButton");
        Invoke("CloseConfirmButton", 3f);
    }

    // При нажатии на кнопку подтверждения СТОП
    public void ClickedConfirmStop()
    {
        // Both widths are reset to 274, the same value CloseConfirmButton restores.
        cd.bConfirmStopAll.GetComponent<UISprite>().width = 274;
        cd.bStopAll.GetComponent<UISprite>().width = 274;

        CancelInvoke("CloseConfirmButton");

        cd.bConfirmStopAll.SetActive(false);
        cd.bStopAll.SetActive(false);

        for (int i = 0; i < cd.clusters.Length; ++i)
        {
            foreach (GadgetElement gadget in cd.clusters[i].gadgets)
            {
                // Only InProgress tests are stopped; gadgets in other states are skipped.
                if (gadget.isOnline && gadget.CurTest != null && gadget.deviceStatus.status == TelvoMex.DeviceStatus.InProgress )
                {
                     Debug.Log("!stopping " + gadget.uid);
                     CoreDesktop.Self.StopTestDirect(gadget);
                }
            }
        }
    }

    // Если спустя время не было подтверждения СТОП, возвращаем все, как было
    private void CloseConfirmButton()
    {
        cd.bConfirmStopAll.GetComponent<UISprite>().width = 274;
        cd.bConfirmStopAll.SetActive(false);

        cd.bStopAll.GetComponent<TweenWidth>().PlayForward();
        cd.bStopAll.GetComponent<TweenWidth>().ResetToBeginning();
    }
    #endregion
}
