/*
 * Validates login and password, rejects a login already present, and appends the new user with its
 * password stored as an MD5 hash before saving progress. Every rejection shows a localized message
 * through the given tween and returns false.
 */
using UnityEngine;

// Checks a new user (or a modified one) and adds it to the users list.
public class NewUserController
{
    public bool ApplyAddNewUser(string login, string password, TweenAlpha errorTween, bool isAdd, bool isAdmin)
    {
        if (string.IsNullOrEmpty(login) || string.IsNullOrEmpty(password))
            return ShowError(errorTween, "empty login or password");

        var users = MainDataStorage.self.progress.users;
        // With isAdd false, nothing is stored and the call returns true.
        if (isAdd)
        {
            foreach (UserData user in users)
            {
                if (user.username == login)
                    return ShowError(errorTween, "user already exists");
            }
            users.Add(new UserData { username = login, userpassword = TelvomexUtils.GetMd5Hash(password), isAdmin = isAdmin });
            MainDataStorage.self.SaveGameProgress();
        }
        return true;
    }

    private static bool ShowError(TweenAlpha errorTween, string key)
    {
        errorTween.GetComponent<UILabel>().text = Localization.Get(key);
        errorTween.gameObject.SetActive(true);
        errorTween.PlayForward();
        errorTween.ResetToBeginning();
        return false;
    }
}
