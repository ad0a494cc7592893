/*
 * Typed access to the program's settings: every property reads and writes the
 * ApplicationSettingsBase indexer under a string key equal to its own name, and casts the stored
 * object to the declared type. Defaults come from the DefaultSettingValue text, which the settings
 * provider converts to the property type. User-scoped properties have setters, and a change
 * persists only after Save() is called. Application-scoped properties only have getters. All code
 * reaches the values through the single instance exposed by Default, so every reader sees the same
 * in-memory values.
 */
using System;
using System.Configuration;

namespace Toolbox.Properties
{
    /// <summary>
    /// The program's settings. User-scoped values are saved per user by Save(); application-scoped
    /// ones come from Toolbox.exe.config, so runs and tests can point outside servers elsewhere.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized marks the new instance as synchronized and returns that same object, so the
        /// cast back to Settings holds. Being static readonly, the instance is built once, the
        /// first time the type is used.
        /// </summary>
        private static readonly Settings DefaultInstance = (Settings)Synchronized(new Settings());

        /// <summary>
        /// The only way in, since the class has no other public instance, so a value set through
        /// Default is seen by every other reader before or after Save().
        /// </summary>
        internal static Settings Default
        {
            get { return DefaultInstance; }
        }

        /// <summary>
        /// An empty DefaultSettingValue makes a string setting read as an empty string, not null,
        /// until something is assigned.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string AgeExecutablePath
        {
            // The indexer key must match a declared setting name exactly; an unknown key throws
            // SettingsPropertyNotFoundException when read, not at compile time.
            get { return (string)this["AgeExecutablePath"]; }
            set { this["AgeExecutablePath"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string AgeIdentityFilePath
        {
            get { return (string)this["AgeIdentityFilePath"]; }
            set { this["AgeIdentityFilePath"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string AgeRecipient
        {
            get { return (string)this["AgeRecipient"]; }
            set { this["AgeRecipient"] = value; }
        }

        /// <summary>
        /// This flag and TeleporterShellIntegrationEnabled are both passed to
        /// ShellIntegration.Apply, so changing either one means applying both current values.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool ShellIntegrationEnabled
        {
            get { return (bool)this["ShellIntegrationEnabled"]; }
            set { this["ShellIntegrationEnabled"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool TeleporterShellIntegrationEnabled
        {
            get { return (bool)this["TeleporterShellIntegrationEnabled"]; }
            set { this["TeleporterShellIntegrationEnabled"] = value; }
        }

        /// <summary>
        /// Held as one opaque string: this class neither parses nor checks the text, so whatever is
        /// assigned is stored and returned unchanged.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string TrayLinksJson
        {
            get { return (string)this["TrayLinksJson"]; }
            set { this["TrayLinksJson"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string TrayLeftClickAction
        {
            get { return (string)this["TrayLeftClickAction"]; }
            set { this["TrayLeftClickAction"] = value; }
        }

        /// <summary>
        /// Like the other JSON settings, a single string whose empty default is simply what the
        /// getter returns until a value is set.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string BackuperBackupsJson
        {
            get { return (string)this["BackuperBackupsJson"]; }
            set { this["BackuperBackupsJson"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string BackuperDestinationsJson
        {
            get { return (string)this["BackuperDestinationsJson"]; }
            set { this["BackuperDestinationsJson"] = value; }
        }

        /// <summary>
        /// Stored and returned as int with a default of 50; this class enforces no range, so any
        /// int assigned is kept.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("50")]
        public int BackuperUserPriority
        {
            get { return (int)this["BackuperUserPriority"]; }
            set { this["BackuperUserPriority"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool BackuperTaskSchedulerEnabled
        {
            get { return (bool)this["BackuperTaskSchedulerEnabled"]; }
            set { this["BackuperTaskSchedulerEnabled"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool BackuperNotificationsEnabled
        {
            get { return (bool)this["BackuperNotificationsEnabled"]; }
            set { this["BackuperNotificationsEnabled"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string BackuperSmtpServer
        {
            get { return (string)this["BackuperSmtpServer"]; }
            set { this["BackuperSmtpServer"] = value; }
        }

        /// <summary>
        /// Defaults to 587, converted from the attribute text to int by the settings provider when
        /// no user value exists.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("587")]
        public int BackuperSmtpPort
        {
            get { return (int)this["BackuperSmtpPort"]; }
            set { this["BackuperSmtpPort"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string BackuperSmtpFrom
        {
            get { return (string)this["BackuperSmtpFrom"]; }
            set { this["BackuperSmtpFrom"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string BackuperSmtpTo
        {
            get { return (string)this["BackuperSmtpTo"]; }
            set { this["BackuperSmtpTo"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string BackuperSmtpUser
        {
            get { return (string)this["BackuperSmtpUser"]; }
            set { this["BackuperSmtpUser"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string BackuperSmtpPassword
        {
            get { return (string)this["BackuperSmtpPassword"]; }
            set { this["BackuperSmtpPassword"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string BackuperSlackWebhook
        {
            get { return (string)this["BackuperSlackWebhook"]; }
            set { this["BackuperSlackWebhook"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string BackuperWebhookUrl
        {
            get { return (string)this["BackuperWebhookUrl"]; }
            set { this["BackuperWebhookUrl"] = value; }
        }

        /// <summary>
        /// Default 500, kept as a plain int; no lower or upper bound is applied here.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("500")]
        public int CleanerLargeFileThresholdMB
        {
            get { return (int)this["CleanerLargeFileThresholdMB"]; }
            set { this["CleanerLargeFileThresholdMB"] = value; }
        }

        /// <summary>
        /// Boolean defaults are written as "True"/"False" text and converted to bool by the
        /// provider, so the cast in the getter holds.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool CleanerSelectCacheByDefault
        {
            get { return (bool)this["CleanerSelectCacheByDefault"]; }
            set { this["CleanerSelectCacheByDefault"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool JotpadAlwaysOnTop
        {
            get { return (bool)this["JotpadAlwaysOnTop"]; }
            set { this["JotpadAlwaysOnTop"] = value; }
        }

        /// <summary>
        /// Default 2; the setting stores any int, including zero or negative values, without
        /// checking.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("2")]
        public int JotpadAutoSaveDelaySeconds
        {
            get { return (int)this["JotpadAutoSaveDelaySeconds"]; }
            set { this["JotpadAutoSaveDelaySeconds"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("11")]
        public int JotpadFontSize
        {
            get { return (int)this["JotpadFontSize"]; }
            set { this["JotpadFontSize"] = value; }
        }

        /// <summary>
        /// A free-form string whose default is "RichText"; no list of allowed values is enforced
        /// here.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("RichText")]
        public string JotpadFormat
        {
            get { return (string)this["JotpadFormat"]; }
            set { this["JotpadFormat"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("Paper")]
        public string JotpadTheme
        {
            get { return (string)this["JotpadTheme"]; }
            set { this["JotpadTheme"] = value; }
        }

        /// <summary>
        /// The default text parses to DateTime.MinValue, the earliest value a DateTime can hold.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("0001-01-01T00:00:00")]
        public DateTime LastUpdateCheckUtc
        {
            // The value is stored as text with no zone, so it reads back Unspecified; it was
            // written as UTC.
            get { return DateTime.SpecifyKind((DateTime)this["LastUpdateCheckUtc"], DateTimeKind.Utc); }
            // The setter keeps the value as given, and the getter only relabels its Kind as Utc
            // without shifting the clock value. Callers must therefore pass a UTC time for a value
            // to read back meaning the same instant.
            set { this["LastUpdateCheckUtc"] = value; }
        }

        /// <summary>
        /// Google Drive refresh tokens by destination Id, each protected by BackuperSecretStore,
        /// because BackuperDestination has no field for a secret.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string BackuperGoogleDriveTokens
        {
            get { return (string)this["BackuperGoogleDriveTokens"]; }
            set { this["BackuperGoogleDriveTokens"] = value; }
        }

        /// <summary>
        /// Application-scoped, so there is no setter and Save() never writes it. A value in the
        /// application's config file replaces the default.
        /// </summary>
        [ApplicationScopedSetting]
        [DefaultSettingValue("https://accounts.google.com/o/oauth2/v2/auth")]
        public string GoogleAuthorizationUrl
        {
            get { return (string)this["GoogleAuthorizationUrl"]; }
        }

        [ApplicationScopedSetting]
        [DefaultSettingValue("https://oauth2.googleapis.com/token")]
        public string GoogleTokenUrl
        {
            get { return (string)this["GoogleTokenUrl"]; }
        }

        /// <summary>
        /// Read-only like the other application-scoped entries; the default applies only when the
        /// config file gives no value.
        /// </summary>
        [ApplicationScopedSetting]
        [DefaultSettingValue("https://www.googleapis.com")]
        public string GoogleDriveApiUrl
        {
            get { return (string)this["GoogleDriveApiUrl"]; }
        }

        /// <summary>
        /// Read-only application-scoped value; pointing it elsewhere is done in the config file,
        /// not through code.
        /// </summary>
        [ApplicationScopedSetting]
        [DefaultSettingValue("https://www.example-tools.example/toolbox/downloads/latest.php")]
        public string UpdateManifestUrl
        {
            get { return (string)this["UpdateManifestUrl"]; }
        }
    }
}
