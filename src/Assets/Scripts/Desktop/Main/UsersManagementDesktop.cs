using UnityEngine;

// The login screen: a user of progress.users with the right password opens the main menu and starts device polling.
public class UsersManagementDesktop : MonoBehaviour
{
    public UIInput login;
    public UIInput password;
    public UILabel errorLabel;

    public void Show()
    {
        CoreDesktop.Self.isLogged = false;
        login.value = "";
        password.value = "";
        errorLabel.gameObject.SetActive(false);
        CoreDesktop.Self.loginScreen.SetActive(true);
    }

    public void ClickedLogin()
    {
        foreach (UserData user in MainDataStorage.self.progress.users)
        {
            if (user.username != login.value)
                continue;
            bool right = string.IsNullOrEmpty(user.userpassword)
                ? password.value == ""
                : TelvomexUtils.GetMd5Hash(password.value) == user.userpassword;
            if (!right)
                break;

            // currentUser also holds the corporate data (CorporateSetupScreen), so it is not the list's entry
            UserData current = MainDataStorage.self.progress.currentUser ?? new UserData();
            current.username = user.username;
            current.isAdmin = user.isAdmin;
            MainDataStorage.self.progress.currentUser = current;
            CoreDesktop.Self.isLogged = true;
            MainDataStorage.self.SaveGameProgress();
            password.value = "";
            CoreDesktop.Self.loginScreen.SetActive(false);
            CoreDesktop.Self.ShowMainMenu();
            return;
        }
        errorLabel.text = Localization.Get("wrong login or password");
        errorLabel.gameObject.SetActive(true);
    }
}
