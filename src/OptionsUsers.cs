/*
 * Runs the user-list screen. Init builds one row per stored user, and a shared add/modify panel
 * plus a delete confirmation panel edit MainDataStorage.self.progress.users. isAdd decides whether
 * Apply goes down the add path or updates the matching entry in place. Changes are saved and the
 * list is rebuilt through Init. Init must run before Apply, since it creates the
 * NewUserController.
 */
using TelvoMex;
using System.Security.Cryptography;
using UnityEngine;
using UnityEngine.SocialPlatforms;

public class OptionsUsers : MonoBehaviour
{
    public UIGrid grid;
    public UIScrollView scroll;
    public UserPlaskController elem;
    public UIScrollBar myScrollbar;

    [Space]
    public GameObject panelAddModify;
    public GameObject panelDelete;


    public UILabel addModifyHeader;

    public UIToggle isAdminToggle;
    public UIInput login;
    public UIInput password;

    public static OptionsUsers self;
    public TweenAlpha errorTween;

    /// <summary>
    /// Chooses the path in ClickedApply; ShowAddUser sets it and ShowModifyUser clears it.
    /// </summary>
    private bool isAdd = true;

    /// <summary>
    /// Opens the panel in add mode with empty fields, admin ticked and the login editable.
    /// </summary>
    public void ShowAddUser()
    {
        panelAddModify.GetComponent<TweenAlpha>().PlayForward();
        panelAddModify.GetComponent<TweenAlpha>().ResetToBeginning();
        panelAddModify.SetActive(true);
        isAdd = true;
        addModifyHeader.text = Localization.Get("New user");
        login.value = "";
        password.value = "";
        isAdminToggle.value = true;

        login.enabled = true;
    }
    /// <summary>
    /// Set after a modification is saved, so HideAddUser rebuilds the list once when the panel
    /// closes.
    /// </summary>
    private bool hasChanged = false;
    /// <summary>
    /// ApplyAddNewUser is called first in either mode, with isAdd passed along. In modify mode, the
    /// user with the same name gets the admin flag and, only if a password was typed, its MD5 hash.
    /// The panel then stays open showing a confirmation.
    /// </summary>
    public void ClickedApply()
    {
        

        bool action_success = nuControl.ApplyAddNewUser(login.value, password.value, errorTween, isAdd, isAdminToggle.value);

        if(!isAdd)
        {
            for (int n = 0; n < MainDataStorage.self.progress.users.Count; ++n)
            {
                var user = MainDataStorage.self.progress.users[n];

                if (user.username == login.value)
                {
                    user.isAdmin = isAdminToggle.value;
                    if (password.value != "")
                        user.userpassword = TelvomexUtils.GetMd5Hash(password.value);

                    // Writing back by index keeps the change even when UserData is a value type.
                    MainDataStorage.self.progress.users[n] = user;
                    password.value = "";

                    errorTween.PlayForward();
                    errorTween.ResetToBeginning();
                    errorTween.GetComponent<UILabel>().text = Localization.Get("data updated");
                    errorTween.gameObject.SetActive(true);

                    MainDataStorage.self.SaveGameProgress();
                    hasChanged = true;
                    break;
                }
            }
            return;
        }
        if (action_success)
        {
            HideAddUser();
            Init();
        }
        
    }


    public void HideAddUser()
    {
        panelAddModify.SetActive(false);
        if(isAdd == false)
        {
            if (hasChanged)
            {
                hasChanged = false;
                Init();
            }
        } 
    }

    /// <summary>
    /// Opens the same panel in modify mode. The login is locked because ClickedApply matches on it,
    /// and the password starts empty, so leaving it empty keeps the old hash.
    /// </summary>
    public void ShowModifyUser(UserData user)
    {
        isAdd = false;
        panelAddModify.GetComponent<TweenAlpha>().PlayForward();
        panelAddModify.GetComponent<TweenAlpha>().ResetToBeginning();
        panelAddModify.SetActive(true);
        addModifyHeader.text = Localization.Get("Modify user");

        login.value = user.username;
        isAdminToggle.value = user.isAdmin;
        login.enabled = false;
        password.value = "";
    }

    NewUserController nuControl;

    UserData _user;

    public UILabel deleteUserName;

    public void ClickedBackFromDelete()
    {
        panelDelete.SetActive(false);
    }

    public void ClickedDeleteUser(UserData user)
    {
        // The user named Admin can never be deleted.
        if (user.username == "Admin") return;
        _user = user;
        panelDelete.GetComponent<TweenAlpha>().PlayForward();
        panelDelete.GetComponent<TweenAlpha>().ResetToBeginning();
        panelDelete.SetActive(true);
        deleteUserName.text = user.username;
    }

    /// <summary>
    /// Removes the first user whose name matches the one chosen in ClickedDeleteUser, then saves
    /// and rebuilds the list.
    /// </summary>
    public void ConfirmDeleting()
    {
        for (int n = 0; n < MainDataStorage.self.progress.users.Count; ++n)
        {
            var user = MainDataStorage.self.progress.users[n];
            if (user.username == _user.username)
            {
                MainDataStorage.self.progress.users.RemoveAt(n);
                MainDataStorage.self.SaveGameProgress();
                Init();
                break;
            }
        }
    }

    /// <summary>
    /// Destroys the existing rows, then adds one clone of elem per stored user, named by its index.
    /// </summary>
    internal void Init()
    {
        self = this;
        nuControl = new NewUserController();

        errorTween.GetComponent<UILabel>().text = "";
        panelAddModify.SetActive(false);
        panelDelete.SetActive(false);

        if (grid.GetChildList().Count > 0)
        {
            foreach (Transform t in grid.GetChildList())
            {
                grid.RemoveChild(t);
                Destroy(t.gameObject);
            }
        }

        int n = 0;
        foreach (UserData data in MainDataStorage.self.progress.users)
        {
            GameObject go = NGUITools.AddChild(grid.gameObject, elem.gameObject);

            go.SetActive(true);
            go.transform.localScale = grid.transform.localScale;
            go.name = n.ToString();
            go.GetComponent<UserPlaskController>().Init(data);

            n++;
        }

        grid.Reposition();
        grid.enabled = true;

        // The layout is repeated 0.05 seconds later through ResPos.
        Invoke("ResPos", 0.05f);
        scroll.ResetPosition();
    }

    /// <summary>
    /// Repositions the grid, resets the scroll view and refreshes the scrollbar after the delayed
    /// call from Init.
    /// </summary>
    public void ResPos()//костыль из-за того что эта шло-нинужная загагуына отказывается реагировать мгновенно
    {
        grid.Reposition();
        grid.enabled = true;
        scroll.ResetPosition();
        myScrollbar.ForceUpdate();
    }

}
