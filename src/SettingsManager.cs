/*
 * Keeps the program's settings in an XML config file beside the assembly, loading it once into a
 * shared static XmlDocument and exposing each appSettings entry as a typed static property. Every
 * getter and setter goes through LoadConfig. On first load it also moves the four plaintext
 * credential entries into encrypted counterparts and adds a default IPFeeds entry, saving the file
 * after each change. Setters only change the in-memory document, and nothing reaches disk until
 * Save runs. Credential properties pass values through Encrypt and Decrypt, which derive the same
 * AES key and IV from the three fixed strings so stored values round-trip.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.Reflection;
using System.IO;
using System.Security.Cryptography;

namespace CommonData
{
    public static class SettingsManager
    {
        #region "Loading..."

        /// <summary>
        /// PasswordHash and SaltKey feed Rfc2898DeriveBytes in both Encrypt and Decrypt, so
        /// changing either makes every value already stored unreadable; that class needs the salt's
        /// ASCII bytes to be at least eight long.
        /// </summary>
        private static readonly string PasswordHash = @"PASSWORD_PLACEHOLDER";
        private static readonly string SaltKey = @"SALT_PLACEHOLDER";
        /// <summary>
        /// Its ASCII bytes are the CBC IV and must number 16 to match Rijndael's default 128-bit
        /// block.
        /// </summary>
        private static readonly string IVKey = @"IV_PLACEHOLDER16";

        /// <summary>
        /// Null until the first LoadConfig; after that it is shared by all members and never reread
        /// from disk, so later edits to the file by another process are not seen.
        /// </summary>
        private static XmlDocument xDoc = null;
        private static void LoadConfig()
        {
            if (null == xDoc)
            {
                XmlDocument loaded = new XmlDocument();
                loaded.Load(ConfigPath);
                // Assigned before the migration below because GetSetting and Save each call
                // LoadConfig again; with xDoc already set, those calls return at once instead of
                // starting a second load.
                xDoc = loaded;
                // When the plaintext key exists, its value is encrypted into the Encrypted key
                // unless that key is already present, and the plaintext entry is removed either
                // way; each AddSetting and DeleteSetting writes the file, so a load that finds all
                // four plaintext keys saves several times.
                if (xDoc.SelectNodes("configuration/appSettings/add[@key=\"FreeDNSUserName\"]").Count > 0)
                {
                    // If doesn't exist already
                    if (0 == xDoc.SelectNodes("configuration/appSettings/add[@key=\"FreeDNSUserNameEncrypted\"]").Count)
                    {
                        AddSetting("FreeDNSUserNameEncrypted", Encrypt(GetSetting("FreeDNSUserName")));
                    }
                    DeleteSetting("FreeDNSUserName");
                }
                if (xDoc.SelectNodes("configuration/appSettings/add[@key=\"FreeDNSPassword\"]").Count > 0)
                {
                    // If doesn't exist already
                    if (0 == xDoc.SelectNodes("configuration/appSettings/add[@key=\"FreeDNSPasswordEncrypted\"]").Count)
                    {
                        AddSetting("FreeDNSPasswordEncrypted", Encrypt(GetSetting("FreeDNSPassword")));
                    }
                    DeleteSetting("FreeDNSPassword");
                }
                if (xDoc.SelectNodes("configuration/appSettings/add[@key=\"smtpSSLUser\"]").Count > 0)
                {
                    // If doesn't exist already
                    if (0 == xDoc.SelectNodes("configuration/appSettings/add[@key=\"smtpSSLUserEncrypted\"]").Count)
                    {
                        AddSetting("smtpSSLUserEncrypted", Encrypt(GetSetting("smtpSSLUser")));
                    }
                    DeleteSetting("smtpSSLUser");
                }
                if (xDoc.SelectNodes("configuration/appSettings/add[@key=\"smtpSSLPassword\"]").Count > 0)
                {
                    // If doesn't exist already
                    if (0 == xDoc.SelectNodes("configuration/appSettings/add[@key=\"smtpSSLPasswordEncrypted\"]").Count)
                    {
                        AddSetting("smtpSSLPasswordEncrypted", Encrypt(GetSetting("smtpSSLPassword")));
                    }
                    DeleteSetting("smtpSSLPassword");
                }
                // Added only when the key is absent, so an edited list is kept; the default joins
                // its entries with '|'.
                if (xDoc.SelectNodes("configuration/appSettings/add[@key=\"IPFeeds\"]").Count == 0)
                {
                    // Add default set
                    AddSetting("IPFeeds", "http://www.myip.ru|http://www.myip.es|http://www.myip.dk");
                }
            }
        }

        /// <summary>
        /// Appends a new add element under the first appSettings node and saves at once; it does
        /// not look for an existing key, so a second call creates a duplicate that GetSetting never
        /// reads, because it takes the first match.
        /// </summary>
        private static void AddSetting(string settingName, string value)
        {
            XmlAttribute xKeyAttr = xDoc.CreateAttribute("key");
            xKeyAttr.Value = settingName;
            XmlAttribute xValueAttr = xDoc.CreateAttribute("value");
            xValueAttr.Value = value;
            XmlElement elem = xDoc.CreateElement("add");
            elem.Attributes.Append(xKeyAttr);
            elem.Attributes.Append(xValueAttr);
            xDoc.SelectNodes("configuration/appSettings")[0].AppendChild(elem);
            Save();
        }
        private static void DeleteSetting(string settingName)
        {
            // Takes the first match only; LoadConfig checks that the key exists before calling,
            // since a missing key gives a null node for RemoveChild.
            XmlNode node = xDoc.SelectNodes("configuration/appSettings/add[@key=\"" + settingName + "\"]")[0];
            xDoc.SelectNodes("configuration/appSettings")[0].RemoveChild(node);
            Save();
        }

        // This can be called from external app to save changes
        public static void Save()
        {
            // Does nothing before the config has been loaded. The LoadConfig call after writing
            // finds xDoc set and returns without rereading the file.
            if (null != xDoc)
            {
                xDoc.Save(ConfigPath);
                LoadConfig();
            }
        }

        #endregion
        #region "Paths"

        public static string AppPath
        {
            get
            {
                // Uses the location of the assembly holding this class, so the config is found
                // beside it whatever the process's working directory is.
                return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            }
        }
        public static string ConfigPath
        {
            get
            {
                return Path.Combine(AppPath, "FreeDNSUpdateService.exe.config");
            }
        }
        #endregion
        #region "Get & Set"

        /// <summary>
        /// Loads on demand and reads the value attribute of the first add element whose key
        /// matches; a missing key yields a null node, and the call throws instead of returning a
        /// default.
        /// </summary>
        private static string GetSetting(string settingName)
        {
            LoadConfig();
            return xDoc.SelectNodes("configuration/appSettings/add[@key=\"" + settingName + "\"]")[0].Attributes["value"].Value;
        }
        /// <summary>
        /// Changes only the in-memory document, so callers must invoke Save to persist. Like
        /// GetSetting, it needs the key to exist already and never creates it.
        /// </summary>
        private static void SetSetting(string settingName, string value)
        {
            LoadConfig();
            xDoc.SelectNodes("configuration/appSettings/add[@key=\"" + settingName + "\"]")[0].Attributes["value"].Value = value;
        }
        /// <summary>
        /// bool.ToString writes True or False, which Convert.ToBoolean in the getters reads back.
        /// </summary>
        private static void SetSetting(string settingName, bool value)
        {
            SetSetting(settingName, value.ToString());
        }
        private static void SetSetting(string settingName, int value)
        {
            SetSetting(settingName, value.ToString());
        }
        private static void SetSetting(string settingName, decimal value)
        {
            SetSetting(settingName, value.ToString());
        }

        #endregion
        #region "Properties"

        public static List<string> Domains
        {
            get
            {
                LoadConfig();
                List<string>retValue = new List<string>();
                // Splitting keeps empty parts: a stored value of one;two gives two entries, while
                // an empty value gives a list holding one empty string.
                retValue.AddRange(GetSetting("Domains").Split(new char[]{';'}));
                return retValue;
            }
            set
            {
                // Joins with a trailing separator and then trims it: [one, two] builds one;two;
                // and is stored as one;two. An empty list stores an empty string.
                string domains = string.Empty;
                foreach (var item in value)
                {
                    domains += item + ";";
                }
                domains = domains.TrimEnd(new char[]{';'});
                SetSetting("Domains", domains);
            }
        }
        public static string FreeDNSUserName
        {
            get
            {
                // The stored text is Base64 ciphertext from Encrypt; an empty stored value decodes
                // to zero bytes and comes back as an empty string.
                return Decrypt(GetSetting("FreeDNSUserNameEncrypted"));
            }
            set
            {
                SetSetting("FreeDNSUserNameEncrypted", Encrypt(value));
            }
        }
        public static string FreeDNSPassword
        {
            get
            {
                return Decrypt(GetSetting("FreeDNSPasswordEncrypted"));
            }
            set
            {
                SetSetting("FreeDNSPasswordEncrypted", Encrypt(value));
            }
        }
        public static int MonitorizationInterval
        {
            get
            {
                // Convert.ToInt32 throws on text that isn't an integer, so a bad value in the file
                // surfaces here when read.
                return Convert.ToInt32(GetSetting("MonitorizationInterval"));
            }
            set
            {
                SetSetting("MonitorizationInterval", value);
            }
        }
        public static int HistoryLogDays
        {
            get
            {
                return Convert.ToInt32(GetSetting("HistoryLogDays"));
            }
            set
            {
                SetSetting("HistoryLogDays", value);
            }
        }
        public static bool CreateLogFiles
        {
            get
            {
                return Convert.ToBoolean(GetSetting("CreateLogFiles"));
            }
            set
            {
                SetSetting("CreateLogFiles", value);
            }
        }

        public static string SMTPHost
        {
            get
            {
                return GetSetting("smtpHost");
            }
            set
            {
                SetSetting("smtpHost", value);
            }
        }
        public static int SMTPPort
        {
            get
            {
                return Convert.ToInt32(GetSetting("smtpPort"));
            }
            set
            {
                SetSetting("smtpPort", value);
            }
        }
        public static bool UseSSL
        {
            get
            {
                return Convert.ToBoolean(GetSetting("smtpSSL"));
            }
            set
            {
                SetSetting("smtpSSL", value);
            }
        }
        public static bool NotifyIPChange
        {
            get
            {
                // The property and key names differ here: NotifyIPChange is stored under
                // NotifyIPChanged.
                return Convert.ToBoolean(GetSetting("NotifyIPChanged"));
            }
            set
            {
                SetSetting("NotifyIPChanged", value);
            }
        }
        public static bool NotifyError
        {
            get
            {
                return Convert.ToBoolean(GetSetting("NotifyError"));
            }
            set
            {
                SetSetting("NotifyError", value);
            }
        }
        public static string SSLUser
        {
            get
            {
                return Decrypt(GetSetting("smtpSSLUserEncrypted"));
            }
            set
            {
                SetSetting("smtpSSLUserEncrypted", Encrypt(value));
            }
        }
        public static string SSLPassword
        {
            get
            {
                return Decrypt(GetSetting("smtpSSLPasswordEncrypted"));
            }
            set
            {
                SetSetting("smtpSSLPasswordEncrypted", Encrypt(value));
            }
        }
        public static string NotifyTo
        {
            get
            {
                return GetSetting("smtpTo");
            }
            set
            {
                SetSetting("smtpTo", value);
            }
        }
        #endregion
        #region "Encryption Stuff"

        /// <summary>
        /// Encrypts a value for the config file
        /// </summary>
        /// <returns>string</returns>
        private static string Encrypt(string plainText)
        {
            // Null or empty input is stored as an empty string, which Decrypt turns back into an
            // empty string.
            if (string.IsNullOrEmpty(plainText))
            {
                return string.Empty;
            }

            byte[] plainTextBytes = Encoding.UTF8.GetBytes(plainText);

            Rfc2898DeriveBytes pdb = new Rfc2898DeriveBytes(PasswordHash, Encoding.ASCII.GetBytes(SaltKey));

            // 32 bytes gives an AES-256 key; Decrypt derives identical bytes because it uses the
            // same password, salt and default iteration count.
            byte[] key = pdb.GetBytes(256 / 8);

            RijndaelManaged objRijndaelManaged = new RijndaelManaged();
            objRijndaelManaged.Mode = CipherMode.CBC;
            // Zero padding fills the last block with NUL bytes only when needed: three UTF-8 bytes
            // become one 16-byte block with 13 zeros, stored as 24 Base64 characters; a 16-byte
            // input gets no extra block.
            objRijndaelManaged.Padding = PaddingMode.Zeros;

            ICryptoTransform ict = objRijndaelManaged.CreateEncryptor(key, Encoding.ASCII.GetBytes(IVKey));

            byte[] result;

            using (MemoryStream objMemoryStream = new MemoryStream())
            {
                using (CryptoStream objCryptoStream = new CryptoStream(objMemoryStream, ict, CryptoStreamMode.Write))
                {
                    objCryptoStream.Write(plainTextBytes, 0, plainTextBytes.Length);
                    // Flushing the final block before ToArray puts the padded last block into the
                    // memory stream; reading the array earlier would miss it.
                    objCryptoStream.FlushFinalBlock();
                    // we return here the ecrypted password
                    result = objMemoryStream.ToArray();
                    objCryptoStream.Close();
                }
                objMemoryStream.Close();
            }

            return Convert.ToBase64String(result);
        }

        /// <summary>
        ///  Decrypts a value from the config file
        /// </summary>
        private static string Decrypt(string encryptedText)
        {
            byte[] encryptedTextBytes = Convert.FromBase64String(encryptedText);

            Rfc2898DeriveBytes pdb = new Rfc2898DeriveBytes(PasswordHash, Encoding.ASCII.GetBytes(SaltKey));

            byte[] key = pdb.GetBytes(256 / 8);

            RijndaelManaged objRijndaelManaged = new RijndaelManaged();
            objRijndaelManaged.Mode = CipherMode.CBC;
            // No padding on the way back: the decryptor returns the zero-filled final block as is,
            // and the NUL bytes are stripped at the end instead, so plaintext that itself ends in
            // NUL characters loses them.
            objRijndaelManaged.Padding = PaddingMode.None;

            ICryptoTransform ict = objRijndaelManaged.CreateDecryptor(key, Encoding.ASCII.GetBytes(IVKey));

            MemoryStream objMemoryStream = new MemoryStream(encryptedTextBytes);
            CryptoStream objCryptoStream = new CryptoStream(objMemoryStream, ict, CryptoStreamMode.Read);
            // With zero padding the plaintext never exceeds the ciphertext length, so this buffer
            // is big enough; decipheredCount tells how much of it was filled.
            byte[] result = new byte[encryptedTextBytes.Length];

            int decipheredCount = objCryptoStream.Read(result, 0, result.Length);
            objMemoryStream.Close();
            objCryptoStream.Close();

            // Example: the 16 decrypted bytes for a three-character value decode to those
            // characters followed by 13 NULs, which TrimEnd removes.
            return Encoding.UTF8.GetString(result, 0, decipheredCount).TrimEnd("\0".ToCharArray());
        }

        #endregion
    }
}
