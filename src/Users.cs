/*
 * Keeps a list of login and password records and persists it as encrypted JSON in files with the
 * .lpu extension. Assigning FilePath loads that file at once, replacing the in-memory list.
 * Serialize writes the object back through Encrypter with the same key and IV arrays. Both
 * directions return false for any other extension. The IUsers methods find users by exact,
 * case-sensitive login match and report outcomes as UserResult values. They change only memory
 * until Serialize is called.
 */
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;


namespace TelvoMex
{
    [System.Serializable]
    public class User
    {
        public string Login { get; set; }
        public string PasswordHash { get; set; }
    }

    [System.Serializable]
    public class UsersFromFile : IUsers
    {
        public const string EXTENSION = ".lpu";

        public List<User> Users { get; set; }

        [JsonIgnore]
        public string FilePath { 
            set
            {
                _filePath = value;
                Deserialize();
            }
            get => _filePath; 
        }

        /// <summary>
        /// Encrypt and Decrypt both receive these same arrays, so a file reads back only with
        /// matching values.
        /// </summary>
        private byte[] _abKey = new byte[32];
        private byte[] _abKeyIV = new byte[16];
        private string _filePath = "";
        public UsersFromFile()
        {
            Users = new List<User>();
        }
        public bool Deserialize()
        {
            if (!File.Exists(FilePath))
                return false;

            // The list is cleared after the existence check but before the extension and
            // decryption checks. An existing file with another extension, or one that decrypts to
            // an empty string, therefore leaves Users empty and returns false. A missing file
            // leaves the list untouched.
            Users.Clear();

            string json = "";
            string ext = Path.GetExtension(FilePath);
            if (ext == EXTENSION)
            {
                json = Encrypter.Decrypt(File.ReadAllBytes(FilePath),_abKey, _abKeyIV);
                if (json == "")
                    return false;
            }
            else
                return false;

            // The file is deserialized into a whole UsersFromFile, and only its Users list is
            // taken, replacing the old list rather than merging with it.
            UsersFromFile data = (UsersFromFile)JsonConvert.DeserializeObject(json, base.GetType()) as UsersFromFile;
            Users = data.Users;

            return true;
        }

        public bool Serialize()
        {
            // Encryption runs before the extension check, so the work is done even when false is
            // returned. Only the public Users list is serialized, since the key fields are
            // private.
            byte[] json = Encrypter.Encrypt(
                JsonConvert.SerializeObject(this,
                    base.GetType(),
                    Formatting.Indented,
                    null),_abKey, _abKeyIV);
            string ext = Path.GetExtension(FilePath);
            if (ext == EXTENSION)
            {
                File.WriteAllBytes(FilePath, json);
                return true;
            }
            else
                return false;
        }

        #region IUsers
        public UserResult Authentication(string login, string password)
        {
            foreach (var u in Users)
                if (u.Login == login)
                {
                    // The first matching login decides the result, and the given password is
                    // compared as an exact string with the stored PasswordHash.
                    return password == u.PasswordHash
                        ? UserResult.Success
                        : UserResult.WrongPassword;
                }
            return UserResult.NoUser;
        }

        public UserResult Add(string login, string password)
        {
            // Login is checked first, so Add("", "") returns IncorrectLogin. A null login or
            // password is not equal to "" and passes these checks.
            if (login == "") return UserResult.IncorrectLogin;
            if (password == "") return UserResult.IncorrectPassword;

            foreach (var u in Users)
                if (u.Login == login)
                {
                    return UserResult.UserExists;
                }
            // The password is stored unchanged in PasswordHash, which is the form Authentication
            // compares against.
            Users.Add(new User() {
                Login = login,
                PasswordHash = password });
            return UserResult.Success;
        }

        public UserResult Edit(string login, string password)
        {
            foreach (var u in Users)
                if (u.Login == login)
                {
                    // Unlike Add, Edit does not reject an empty password.
                    u.PasswordHash = password;
                    return UserResult.Success;
                }
            return UserResult.NoUser;
        }

        public UserResult Remove(string login)
        {
            foreach (var u in Users)
                if (u.Login == login)
                {
                    // Returning right after Remove ends the enumeration, which would otherwise
                    // throw InvalidOperationException once the list has changed.
                    Users.Remove(u);
                    return UserResult.Success;
                }
            return UserResult.NoUser;
        }
        #endregion
    }
}
