/*
 * Loads the settings into Config.Instance at startup and saves them back as JSON. Load reads the
 * JSON file first, then the application settings when the file is missing, unreadable or asks for
 * it, then the installer's registry key when its GUID differs from the one stored. Each later
 * source overwrites the fields it sets. Save runs only if one of the later two sources was
 * applied. After a save, the stored flag and GUID keep the next startup from re-applying the same
 * sources.
 */
using System;
using System.Linq;
using System.IO;
using Microsoft.Win32;
using System.Text.RegularExpressions;
using Newtonsoft.Json;


namespace TalneNix
{
    class ConfigWorkflow
    {
        public static string oldConfigFilePath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\AlsaLio\\AlsaLio Outlook Addin\\AlsaLio.config";

        public static string settingsFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BrinoTro", "AlsaLio Outlook Addin", "config.json");

        /// <summary>
        /// Loads from 3 sources in this order:
        /// 1. Settings file
        /// 2. Application Settings
        /// 3. Registry (written by the installer)
        /// </summary>
        public static void Load()
        {
            // A file at the older path is deleted on startup and its contents are never read.
            if (File.Exists(oldConfigFilePath))
            {
                File.Delete(oldConfigFilePath);
            }
            bool isFileLoaded = File.Exists(settingsFile);
            // first run always use application settings
            bool loadApplicationSettings = true;
            bool needsSave = false;
            // When the file is missing or cannot be parsed, the application settings are applied.
            if (isFileLoaded && LoadSettingsFile())
            {
                loadApplicationSettings = Config.Instance.LoadFromApplicationSettings;
            }
            if (loadApplicationSettings)
            {
                // This sets LoadFromApplicationSettings to false, and the save below persists
                // that, so later runs use the file alone.
                LoadFromApplicationSettings();
                needsSave = true;
            }

            // Runs after the application settings so that the installer's hostname, port and
            // protocol win over them.
            if (ShouldLoadFromRegistry())
            {
                bool loadedRegistry = LoadFromRegistry();
                needsSave |= loadedRegistry;
            }

            if (needsSave)
            {
                Save();
            }
        }

        /// <summary>
        /// Returns false when writing fails. The directory is created first so the first save on a
        /// new profile can succeed.
        /// </summary>
        public static bool Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(settingsFile));
            try
            {
                File.WriteAllText(settingsFile, JsonConvert.SerializeObject(Config.Instance));
            }
            catch (Exception)
            {

                return false;
            }

            return true;
        }

        private static bool LoadFromRegistry()
        {
            using (RegistryKey MyRegistry = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Office\Outlook\Addins\AlsaLioAddin_install", false))
            {
                if (MyRegistry != null)
                {
                    var hostname = (string)MyRegistry.GetValue("def_ip");
                    // A missing port value reads as 0, which leaves the current port unchanged
                    // below.
                    var port = (int)MyRegistry.GetValue("def_port", 0);
                    var use_https = (int)MyRegistry.GetValue("def_use_https", 0);
                    var guid = (string)MyRegistry.GetValue("guid");

                    if (!string.IsNullOrWhiteSpace(hostname))
                    {
                        hostname = hostname.Trim();
                        hostname = Regex.Replace(hostname, @"^\w+://", ""); //remove scheme
                        Config.Instance.Hostname = hostname;
                    }

                    if (port != 0)
                    {
                        Config.Instance.Port = port;
                    }

                    // Only the value 1 enables HTTPS. A missing value or any other number sets it
                    // to false.
                    Config.Instance.UseHTTPs = use_https == 1;
                    Config.Instance.InstallerSettingsGUID = guid;
                    // Returns true whenever the key exists, even if no value in it was usable, so
                    // the caller saves.
                    return true;
                }
            }
            return false;
        }

        private static bool ShouldLoadFromRegistry()
        {
            using (RegistryKey MyRegistry = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Office\Outlook\Addins\AlsaLioAddin_install", false))
            {
                if (MyRegistry != null)
                {
                    var guid = (string)MyRegistry.GetValue("guid");
                    if (guid != null)
                    {
                        // A key without a guid value is never applied. Once a guid is stored, the
                        // same key is skipped until its guid changes.
                        return !String.Equals(guid, Config.Instance.InstallerSettingsGUID);
                    }
                }
            }
            return false;
        }

        private static void LoadFromApplicationSettings()
        {
            var config = Config.Instance;
            var applicationSettings = Properties.Settings.Default;
            config.Hostname = applicationSettings.IP;
            config.Port = applicationSettings.Port;
            config.UseHTTPs = applicationSettings.useHttps;
            config.HTTPTimeout = applicationSettings.http_timeout;
            config.UserEmail = applicationSettings.User;
            config.UserPassword = applicationSettings.Password;
            config.SendSpamToJunk = applicationSettings.sendSpamToJunk;
            config.ShowSuccessMessage = applicationSettings.showSuccessMessage;
            config.AddinVersion = $"{ applicationSettings.addinVersion }";
            config.ShowOptionWindowOnStart = applicationSettings.isFirstRun;

            config.LoadFromApplicationSettings = false;
        }

        private static bool LoadSettingsFile()
        {
            try
            {
                using (StreamReader file = File.OpenText(settingsFile))
                using (JsonTextReader reader = new JsonTextReader(file))
                {
                    var serializer = new JsonSerializer();
                    // Null values in the file are skipped, so those properties keep the defaults
                    // of a new Config. Keys missing from the file also end up as defaults (null, 0
                    // or false), because DeepCopy copies every property.
                    serializer.NullValueHandling = NullValueHandling.Ignore;
                    Config file_config = serializer.Deserialize<Config>(reader);
                    Config.Instance.DeepCopy(file_config);
                    return true;
                }
            }
            catch (Exception)
            {
                // Any read or parse error counts as "no file", and Load falls back to the
                // application settings.
                return false;
            }
        }
    }
}
