/*
 * Holds the app's connection and sign-in settings as a JSON-mapped object and moves them between
 * disk, JSON text and a built-in default. LoadFromFile falls back to CreateDefault when the file
 * is missing. LoadFromJson does the same for blank text or JSON that deserializes to null.
 * SaveToFile writes indented JSON, creating the parent directory first.
 */
using System.IO;
using Newtonsoft.Json;

namespace Quanelin.Core.Config
{
    public sealed class AppConfig : IAppConfig
    {
        [JsonProperty("quanelinUrl")]
        public string QuanelinUrl { get; set; }

        [JsonProperty("userEmail")]
        public string UserEmail { get; set; }

        [JsonProperty("userPassword")]
        public string UserPassword { get; set; }

        [JsonProperty("rememberMe")]
        public bool RememberMe { get; set; }

        [JsonProperty("ssoCallbackUri")]
        public string SsoCallbackUri { get; set; }

        [JsonProperty("firebaseApiKey")]
        public string FirebaseApiKey { get; set; }

        public static AppConfig CreateDefault()
        {
            return new AppConfig
            {
                QuanelinUrl = "https://tenant.app-dev.platform.example/p4d",
                UserEmail = string.Empty,
                UserPassword = string.Empty,
                RememberMe = false,
                SsoCallbackUri = "http://localhost:8400/callback",
                FirebaseApiKey = string.Empty
            };
        }

        public static AppConfig LoadFromJson(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
                return CreateDefault();
            // Malformed JSON is not caught here and throws from the deserializer, while a literal
            // null deserializes to null and takes the default.
            return JsonConvert.DeserializeObject<AppConfig>(json) ?? CreateDefault();
        }

        public static AppConfig LoadFromFile(string path)
        {
            if (!File.Exists(path))
                return CreateDefault();
            return LoadFromJson(File.ReadAllText(path));
        }

        public void SaveToFile(string path)
        {
            var dir = Path.GetDirectoryName(path);
            // A bare file name yields an empty directory, so creation is skipped and the file is
            // written relative to the current directory.
            if (!string.IsNullOrWhiteSpace(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);
            File.WriteAllText(path, JsonConvert.SerializeObject(this, Formatting.Indented));
        }
    }
}
