/*
 * Holds the add-in's settings in one process-wide instance. The JSON attributes map each property
 * to a snake_case key in the settings file, which ConfigWorkflow reads and writes with
 * Newtonsoft.Json.
 */
using System;
using System.Xml.Serialization;
using Newtonsoft.Json;


namespace TalneNix
{
    public class Config
    {
        /// <summary>
        /// Before anything is loaded, only these two flags are true. Strings are null, Port and
        /// HTTPTimeout are 0, and the other flags are false.
        /// </summary>
        private static Config _instance = new Config { ShowOptionWindowOnStart = true, LoadFromApplicationSettings = true };
        public static Config Instance { get { return _instance; } }

        [JsonProperty("hostname")]
        public String Hostname { get; set; }

        [JsonProperty("port")]
        public int Port { get; set; }

        [JsonProperty("send_spam_to_junk")]
        public bool SendSpamToJunk { get; set; }

        [JsonProperty("addin_version")]
        public String AddinVersion { get; set; }

        [JsonProperty("show_success_message")]
        public bool ShowSuccessMessage { get; set; }

        [JsonProperty("http_timeout")]
        public int HTTPTimeout { get; set; }

        [JsonProperty("user_email")]
        public String UserEmail { get; set; }

        [JsonProperty("user_password")]
        public String UserPassword { get; set; }

        [JsonProperty("use_https")]
        public bool UseHTTPs { get; set; }

        [JsonProperty("show_option_window_on_start")]
        public bool ShowOptionWindowOnStart { get; set; }

        [JsonProperty("load_from_application_settings")]
        public bool LoadFromApplicationSettings { get; set; }

        /// <summary>
        /// The property name and its JSON key differ. This value records the installer GUID last
        /// applied from the registry.
        /// </summary>
        [JsonProperty("installerSettingsKey")]
        public String InstallerSettingsGUID { get; set; }

        /// <summary>
        /// Copies all twelve properties into this existing object. Code holding Config.Instance
        /// therefore sees loaded values without the instance being replaced.
        /// </summary>
        internal void DeepCopy(Config conf)
        {
            this.Hostname = conf.Hostname;
            this.Port = conf.Port;
            this.UseHTTPs = conf.UseHTTPs;
            this.HTTPTimeout = conf.HTTPTimeout;
            this.UserEmail = conf.UserEmail;
            this.UserPassword = conf.UserPassword;
            this.SendSpamToJunk = conf.SendSpamToJunk;
            this.ShowSuccessMessage = conf.ShowSuccessMessage;
            this.AddinVersion = conf.AddinVersion;
            this.ShowOptionWindowOnStart = conf.ShowOptionWindowOnStart;
            this.LoadFromApplicationSettings = conf.LoadFromApplicationSettings;
            this.InstallerSettingsGUID = conf.InstallerSettingsGUID;
        }
    }
}
