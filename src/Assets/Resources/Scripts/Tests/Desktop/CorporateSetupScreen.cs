/*
 * Edits the current user's profile for corporate mode, keeping ten inputs in step with the
 * UserData held in MainDataStorage. Init creates an empty user if none exists, copies the stored
 * values into the inputs, then runs ValidateAll so each field's mark and the notall/all panels
 * match the loaded data. SaveAll writes the inputs back and persists them. ClickedSubmit finishes
 * corporate login only when passw matches the stored password; otherwise it shows debugText for
 * three seconds. ClickedDisable opens a five-second confirm button, and ClickedDisableTrue leaves
 * corporate mode, blanks some identity fields, saves and finishes login.
 */
using System;
using UnityEngine;

public class CorporateSetupScreen : MonoBehaviour
{
    public UIInput userpassword;
    public UIInput fullName;
    public UIInput passport;
    public UIInput date_of_birth;
    public UIInput email;
    public UIInput phone;
    public UIInput doctors_name;
    public UIInput doctors_email;
    public UIInput address;
    public UIInput gender;

    [Space] public GameObject userpassword_mark;
    public GameObject fullName_mark;
    public GameObject passport_mark;
    public GameObject date_of_birth_mark;
    public GameObject email_mark;
    public GameObject phone_mark;
    public GameObject doctors_name_mark;
    public GameObject doctors_email_mark;
    public GameObject address_mark;
    public GameObject gender_mark;
    
    [Space]
    public GameObject notall;
    public GameObject all;
    
    public UIInput passw;
    public GameObject debugText;
    public GameObject btnSure;
    
    internal void Init()
    {        
        Debug.Log("Init corporateScreenSetup");
        userpassword_mark.SetActive(false);
        fullName_mark.SetActive(false);
        passport_mark.SetActive(false);

        date_of_birth_mark.SetActive(false);
        email_mark.SetActive(false);
        phone_mark.SetActive(false);

        doctors_name_mark.SetActive(false);
        doctors_email_mark.SetActive(false);
        address_mark.SetActive(false);
        gender_mark.SetActive(false);
        
        
        notall.SetActive(true);
        all.SetActive(false);



        // Creating the user here lets the reads below and a later SaveAll work on a fresh install
        // with no stored user.
        if (MainDataStorage.self.progress.currentUser == null)
        {
            Debug.Log("Creating new userdata");
            MainDataStorage.self.progress.currentUser = new UserData();
        }
        userpassword.Set(MainDataStorage.self.progress.currentUser.userpassword,false);
        fullName.Set(MainDataStorage.self.progress.currentUser.fullName,false);
        passport.Set(MainDataStorage.self.progress.currentUser.passport,false);
        date_of_birth.Set(MainDataStorage.self.progress.currentUser.date_of_birth,false);
        email.Set(MainDataStorage.self.progress.currentUser.email,false);
        phone.Set(MainDataStorage.self.progress.currentUser.phone,false);
        doctors_name.Set(MainDataStorage.self.progress.currentUser.doctors_name,false);
        doctors_email.Set(MainDataStorage.self.progress.currentUser.doctors_email,false);
        address.Set(MainDataStorage.self.progress.currentUser.clinic_address,false);
        gender.Set(MainDataStorage.self.progress.currentUser.gender,false);



        // Validation runs after loading so marks reflect the stored values, not the hidden state
        // set above.
        ValidateAll();
    }

    /// <summary>
    /// The thresholds match ValidateAll's field by field, and &amp;&amp; stops at the first
    /// failure. For example, a nine-character phone fails while ten characters pass; spaces count,
    /// since nothing is trimmed.
    /// </summary>
    public bool IsValid()
    {
        if (ValidateLength(userpassword.value,2)&&
            ValidateLength(fullName.value,2)&&
            ValidateLength(passport.value,6)&&
            ValidateLength(date_of_birth.value,6)&&
            ValidateEmail(email.value)&&
            ValidateLength(phone.value,10)&&
            ValidateLength(doctors_name.value,2)&&
            ValidateEmail(doctors_email.value)&&
            ValidateLength(address.value,1)&&
            ValidateLength(gender.value,1))
            
        {
            
            return true;
        }

        return false;
    }

    public void ValidateAll()
    {
        // A mark is shown when its field passes, so every mark is visible only on a fully filled
        // form.
        userpassword_mark.SetActive(ValidateLength(userpassword.value,2));
        fullName_mark.SetActive(ValidateLength(fullName.value,2));
        passport_mark.SetActive(ValidateLength(passport.value,6));
        date_of_birth_mark.SetActive(ValidateLength(date_of_birth.value,6));
        email_mark.SetActive(ValidateEmail(email.value));
        phone_mark.SetActive(ValidateLength(phone.value,10));
        
        doctors_name_mark.SetActive(ValidateLength(doctors_name.value,2));
        doctors_email_mark.SetActive(ValidateEmail(doctors_email.value));
        address_mark.SetActive(ValidateLength(address.value,1));
        gender_mark.SetActive(ValidateLength(gender.value,1));

        // Panels are switched only when the visible state differs. activeInHierarchy is false
        // whenever a parent is inactive, so in that case notall counts as hidden.
        if (IsValid())
        {
            if (notall.activeInHierarchy)
            {
                notall.SetActive(false);
                all.SetActive(true);
            }
        }
        else
        {
            if (!notall.activeInHierarchy)
            {
                notall.SetActive(true);
                all.SetActive(false);
            }
        }
    }

    internal void SaveAll()
    {
        // With no current user nothing is written or saved; after Init a user always exists. The
        // address input is stored as clinic_address.
        if (MainDataStorage.self.progress.currentUser != null)
        {
            MainDataStorage.self.progress.currentUser.userpassword = userpassword.value;
            MainDataStorage.self.progress.currentUser.fullName = fullName.value;
            MainDataStorage.self.progress.currentUser.passport = passport.value;
            MainDataStorage.self.progress.currentUser.date_of_birth = date_of_birth.value;
            MainDataStorage.self.progress.currentUser.email = email.value;
            MainDataStorage.self.progress.currentUser.phone = phone.value;
            
            MainDataStorage.self.progress.currentUser.doctors_name = doctors_name.value;
            MainDataStorage.self.progress.currentUser.doctors_email = doctors_email.value;
            MainDataStorage.self.progress.currentUser.clinic_address = address.value;
            MainDataStorage.self.progress.currentUser.gender = gender.value;


            
            // The data version is saved before the game progress.
            MainDataStorage.self.SaveDataVersion();
            MainDataStorage.self.SaveGameProgress();

        }
    }

    private bool ValidateEmail(string email)
    {
        // A trailing dot after trimming is rejected before the validator runs, and any exception
        // from the validator counts as invalid.
        if (email.Trim().EndsWith(".")) {
            return false;
        }

        try
        {
            return EmailValidator.EmailIsValid(email);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Passes when the untrimmed length reaches l. With the default l=2, "ab" passes and "a" fails.
    /// </summary>
    public bool ValidateLength(string s,int l=2)
    {
        if (s.Length >= l)
        {
            return true;
        }

        return false;
    }
    
    public void ClickedSubmit()
    {
        // Login needs three things at once: corporate mode on, a current user, and an exact,
        // case-sensitive match between passw and the stored password. Any failure falls through to
        // ShowDebug.
        if (MainDataStorage.self.basicParamsData.isCorporate)
        {
            if (MainDataStorage.self.progress.currentUser != null)
            {
                if (MainDataStorage.self.progress.currentUser.userpassword == passw.value)
                {
                    CoreDesktop.Self.CorporateLoginDone();
                    return;
                }
            }
        }
        
        ShowDebug();
    }
    
    private void ShowDebug()
    {
        // Cancelling first means repeated failures restart the three-second timer instead of
        // queuing several hide calls.
        CancelInvoke("HideDebugText");
        debugText.SetActive(true);
        debugText.GetComponent<TweenAlpha>().ResetToBeginning();
        Invoke("HideDebugText",3);
    }

    private void HideDebugText()
    {
        debugText.GetComponent<TweenAlpha>().PlayForward();
        debugText.GetComponent<TweenAlpha>().ResetToBeginning();
    }

    public void ClickedDisable()
    {
        // Same restart pattern: each click gives the confirm button a fresh five seconds.
        CancelInvoke("DisableSure");
        btnSure.SetActive(true);
        Invoke("DisableSure",5);
    }

    private void DisableSure()
    {
        btnSure.SetActive(false);
    }

    public void ClickedDisableTrue()
    {
        // Only the password, username, passport, date of birth and phone are blanked. Name, email,
        // doctor fields, address and gender are kept.
        MainDataStorage.self.basicParamsData.isCorporate = false;

        if (MainDataStorage.self.progress.currentUser != null)
        {
            MainDataStorage.self.progress.currentUser.userpassword = "";
            MainDataStorage.self.progress.currentUser.username = "";
            MainDataStorage.self.progress.currentUser.passport = "";
            MainDataStorage.self.progress.currentUser.date_of_birth = "";
            MainDataStorage.self.progress.currentUser.phone = "";
        }
        
        
        MainDataStorage.self.SaveDataVersion();
        MainDataStorage.self.SaveGameProgress();
        // This ends the screen the same way a successful ClickedSubmit does.
        CoreDesktop.Self.CorporateLoginDone();
    }
}
