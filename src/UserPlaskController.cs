using UnityEngine;

// One row of the users list: the name, a modify and a delete button.
public class UserPlaskController : MonoBehaviour
{
    public UILabel userName;

    private UserData user;

    public void Init(UserData data)
    {
        user = data;
        userName.text = data.username;
    }

    public void ClickedModify()
    {
        OptionsUsers.self.ShowModifyUser(user);
    }

    public void ClickedDelete()
    {
        OptionsUsers.self.ClickedDeleteUser(user);
    }
}
