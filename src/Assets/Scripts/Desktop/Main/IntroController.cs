// The start: the disclaimer (when showIntro), the corporate login (phone, corporate mode), then the login
// (desktop) or the main menu (phone); on the phone it also starts the status polling.
public class IntroController
{
    private CoreDesktop cd;
    private bool corporateShown;

    public void FirstSetup(CoreDesktop core)
    {
        cd = core;
    }

    public void ManageIntro()
    {
        if (MainDataStorage.self.basicParamsData.showIntro)
        {
            cd.zeroScreen.SetActive(true);
            if (cd.showAtStartToggle != null)
                cd.showAtStartToggle.value = true;
        }
        else
        {
            ClickedFirstScreen();
        }
    }

    public void ClickedFirstScreen()
    {
        var data = MainDataStorage.self.basicParamsData;
        if (cd.zeroScreen.activeSelf && cd.showAtStartToggle != null && data.showIntro != cd.showAtStartToggle.value)
        {
            data.showIntro = cd.showAtStartToggle.value;
            MainDataStorage.self.SaveDataVersion();
        }
        cd.zeroScreen.SetActive(false);

        if (data.isCorporate && cd.corporateLogin != null && !corporateShown)
        {
            corporateShown = true;
            cd.ShowCorporateLogin();
            return;
        }

        if (cd.transBlue != null)
            cd.ShowMainMenu();
        else
            cd.GetComponent<UsersManagementDesktop>().Show();
    }

    public void HandleAutoUpdater()
    {
        if (cd.isBluetooth)
            cd.StartUpdateBT();
    }
}
