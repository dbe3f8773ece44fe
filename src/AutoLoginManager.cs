/*
 * Stores the phone number and password as a small JSON object in the per-user LocalApplicationData
 * folder. LoadCredentials returns empty strings for a missing file, a missing key or any read or
 * parse failure, SaveCredentials overwrites the file and ClearCredentials deletes it when present.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CallaRio
{
    /// <summary>
    /// 自动登录的账号保存，文件与 UIScale.json 同在用户的 CallaRio 目录
    /// saved credentials for auto-login, beside UIScale.json in the per-user CallaRio folder
    /// </summary>
    public static class AutoLoginManager
    {
        /// <summary>
        /// Recomputed on each access; all three methods use the same path.
        /// </summary>
        private static string CredentialsPath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CallaRio", "AutoLogin.json");

        /// <summary>
        /// 没有保存时返回空字符串 / empty strings when nothing is saved
        /// </summary>
        public static (string phoneNumber, string password) LoadCredentials()
        {
            try
            {
                if (File.Exists(CredentialsPath))
                {
                    var saved = JObject.Parse(File.ReadAllText(CredentialsPath));
                    // Each field falls back separately, so a file holding only phoneNumber yields
                    // that number and an empty password.
                    return ((string)saved["phoneNumber"] ?? "", (string)saved["password"] ?? "");
                }
            }
            catch (Exception ex)
            {
            }
            return ("", "");
        }

        public static void SaveCredentials(string phoneNumber, string password)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(CredentialsPath));
            // The anonymous type's property names become the JSON keys that LoadCredentials reads,
            // so renaming these parameters changes the saved keys.
            File.WriteAllText(CredentialsPath, JsonConvert.SerializeObject(new { phoneNumber, password }));
        }

        public static void ClearCredentials()
        {
            if (File.Exists(CredentialsPath))
            {
                File.Delete(CredentialsPath);
            }
        }
    }
}
