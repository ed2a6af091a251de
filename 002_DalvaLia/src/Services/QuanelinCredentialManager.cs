/*
 * Keeps the login settings in a JSON config file and keeps the remembered password apart, in a
 * file encrypted with the Windows data protection API for the current user. LoadLoginDefaults
 * reads the config and moves any password found there into the encrypted file. It then blanks that
 * password in the config and lets the decrypted credentials override the username, password and
 * URL. PersistLoginPreferences writes the config first, then either writes or deletes the
 * encrypted file. Both files share one directory under the user's roaming application data folder,
 * and SaveConfig blanks the password field on every write.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Quanelin.Core.Config;

namespace DalvaLia.Services
{
    internal static class QuanelinCredentialManager
    {
        private const string CredentialsFileName = "credentials.dat";
        private const string ConfigFileName = "config.json";
        private const string Separator = "|||";
        /// <summary>
        /// Passed to both Protect and Unprotect. A file written with one entropy value cannot be
        /// read back with another, so LoadCredentials would log the error and return null.
        /// </summary>
        private static readonly byte[] AdditionalEntropy = Encoding.UTF8.GetBytes("REPLACE_WITH_CREDENTIAL_ENTROPY");

        /// <summary>
        /// Never throws: any failure is logged and yields the default URL, an empty username and
        /// password, and RememberMe false. Saved credentials take precedence over config values, so
        /// a decrypted file with a username turns RememberMe on even when the config has it off.
        /// </summary>
        public static QuanelinLoginDefaults LoadLoginDefaults()
        {
            var defaults = new QuanelinLoginDefaults();
            try
            {
                var config = LoadConfig();
                defaults.QuanelinUrl = string.IsNullOrWhiteSpace(config.QuanelinUrl)
                    ? AppConfig.CreateDefault().QuanelinUrl
                    : config.QuanelinUrl;
                defaults.Username = config.UserEmail ?? string.Empty;
                // The password never comes from the config; only the encrypted file read below can
                // supply it.
                defaults.Password = string.Empty;
                defaults.RememberMe = config.RememberMe;

                // Older versions stored passwords in config.json. Move them into the encrypted credential file.
                if (!string.IsNullOrWhiteSpace(config.UserPassword))
                {
                    if (config.RememberMe && !string.IsNullOrWhiteSpace(config.UserEmail))
                    {
                        try
                        {
                            // The resolved URL is passed, so a blank config URL is stored as the
                            // default one.
                            SaveCredentials(config.UserEmail, config.UserPassword, defaults.QuanelinUrl);
                        }
                        catch (Exception ex)
                        {
                            QuanelinLogger.Warn("Unable to migrate legacy Rhino plaintext password to encrypted credential store: " + ex.Message);
                        }
                    }

                    // Never leave plaintext password on disk after migration.
                    config.UserPassword = string.Empty;
                    // Reached even when the migration failed or RememberMe is off, so the config
                    // password is dropped in every case.
                    SaveConfig(config);
                }

                // Runs after the migration, so a password moved out of the config a moment ago is
                // read back here.
                var saved = LoadCredentials();
                if (saved != null && !string.IsNullOrWhiteSpace(saved.Username))
                {
                    defaults.Username = saved.Username;
                    defaults.Password = saved.Password ?? string.Empty;
                    if (!string.IsNullOrWhiteSpace(saved.QuanelinUrl)) defaults.QuanelinUrl = saved.QuanelinUrl;
                    defaults.RememberMe = true;
                }
            }
            catch (Exception ex)
            {
                QuanelinLogger.Warn("Unable to load saved Rhino login preferences: " + ex.Message);
                defaults.QuanelinUrl = AppConfig.CreateDefault().QuanelinUrl;
                defaults.Username = string.Empty;
                defaults.Password = string.Empty;
                defaults.RememberMe = false;
            }
            return defaults;
        }

        /// <summary>
        /// The config is saved before the credential file is touched. If SaveCredentials throws,
        /// for example on a blank username with a password, the config change stays on disk and the
        /// exception reaches the caller. Remembering with no password deletes any stored
        /// credentials.
        /// </summary>
        public static void PersistLoginPreferences(string quanelinUrl, string username, bool rememberMe, string passwordToRemember)
        {
            var config = LoadConfig();
            config.QuanelinUrl = string.IsNullOrWhiteSpace(quanelinUrl) ? AppConfig.CreateDefault().QuanelinUrl : quanelinUrl.Trim();
            // When RememberMe is off, the stored email is cleared along with the credentials.
            config.UserEmail = rememberMe ? (username ?? string.Empty).Trim() : string.Empty;
            config.UserPassword = string.Empty; // plaintext password is intentionally not persisted in config.json
            config.RememberMe = rememberMe;
            SaveConfig(config);

            if (rememberMe)
            {
                if (!string.IsNullOrWhiteSpace(passwordToRemember))
                    SaveCredentials(username, passwordToRemember, config.QuanelinUrl);
                else
                    DeleteCredentials();
            }
            else
            {
                DeleteCredentials();
            }
        }

        private static AppConfig LoadConfig()
        {
            var config = AppConfig.LoadFromFile(GetConfigPath());
            // Falls back to default settings when loading yields null, so callers always get an
            // object.
            return config ?? AppConfig.CreateDefault();
        }

        private static void SaveConfig(AppConfig config)
        {
            if (config == null) config = AppConfig.CreateDefault();
            config.UserPassword = string.Empty;
            config.SaveToFile(GetConfigPath());
        }

        /// <summary>
        /// Joins the trimmed username, the untrimmed password and the trimmed URL into one UTF-8
        /// string, such as "user|||secret|||url", then encrypts it. A blank username or password
        /// throws before anything is written.
        /// </summary>
        private static void SaveCredentials(string username, string password, string quanelinUrl)
        {
            if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password))
                throw new ArgumentException("Username and password cannot be empty.");

            var plain = (username ?? string.Empty).Trim() + Separator + (password ?? string.Empty) + Separator + (quanelinUrl ?? string.Empty).Trim();
            var plainBytes = Encoding.UTF8.GetBytes(plain);
            try
            {
                var protectedBytes = ProtectedData.Protect(plainBytes, AdditionalEntropy, DataProtectionScope.CurrentUser);
                Directory.CreateDirectory(GetConfigDirectory());
                File.WriteAllBytes(GetCredentialsPath(), protectedBytes);
            }
            finally
            {
                // Wipes the plaintext byte buffer whether encryption and the write succeeded or
                // not; the source strings are left as they are.
                Array.Clear(plainBytes, 0, plainBytes.Length);
            }
        }

        /// <summary>
        /// Returns null when the file is missing, empty or cannot be decrypted, or when the text
        /// does not split into exactly three parts. Errors are logged, not thrown.
        /// </summary>
        private static QuanelinSavedCredentials LoadCredentials()
        {
            try
            {
                var path = GetCredentialsPath();
                if (!File.Exists(path)) return null;
                var protectedBytes = File.ReadAllBytes(path);
                if (protectedBytes == null || protectedBytes.Length == 0) return null;
                var plainBytes = ProtectedData.Unprotect(protectedBytes, AdditionalEntropy, DataProtectionScope.CurrentUser);
                try
                {
                    var parts = Encoding.UTF8.GetString(plainBytes).Split(new[] { Separator }, StringSplitOptions.None);
                    if (parts.Length != 3) return null;
                    return new QuanelinSavedCredentials { Username = parts[0], Password = parts[1], QuanelinUrl = parts[2] };
                }
                finally
                {
                    Array.Clear(plainBytes, 0, plainBytes.Length);
                }
            }
            catch (Exception ex)
            {
                QuanelinLogger.Warn("Unable to read encrypted Rhino credentials. Saved credential file will be ignored. " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// A failed delete is logged and swallowed, so the encrypted file may stay on disk.
        /// </summary>
        private static void DeleteCredentials()
        {
            try
            {
                var path = GetCredentialsPath();
                if (File.Exists(path)) File.Delete(path);
            }
            catch (Exception ex)
            {
                QuanelinLogger.Warn("Unable to delete saved Rhino credentials: " + ex.Message);
            }
        }

        public static string GetConfigPath() => Path.Combine(GetConfigDirectory(), ConfigFileName);
        public static string GetCredentialsPath() => Path.Combine(GetConfigDirectory(), CredentialsFileName);

        /// <summary>
        /// Built from the current user's roaming application data folder plus a fixed chain of
        /// subfolders; both file paths above are derived from it.
        /// </summary>
        public static string GetConfigDirectory()
        {
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            return Path.Combine(appData, "McNeel", "Rhinoceros", "7.0", "Plug-ins", "DalvaLia", "Config");
        }
    }

    /// <summary>
    /// Values handed back to the login form; Password is empty unless decrypted credentials were
    /// found.
    /// </summary>
    internal sealed class QuanelinLoginDefaults
    {
        public string QuanelinUrl { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public bool RememberMe { get; set; }
    }

    /// <summary>
    /// Holds the three fields in the order they are joined inside the encrypted file.
    /// </summary>
    internal sealed class QuanelinSavedCredentials
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public string QuanelinUrl { get; set; }
    }
}
