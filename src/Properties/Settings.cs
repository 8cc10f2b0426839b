namespace PelveTra.Properties
{
    /// <summary>Application settings (App.config, section PelveTra.Properties.Settings).</summary>
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase
    {
        private static Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        [global::System.Configuration.ApplicationScopedSetting]
        [global::System.Configuration.DefaultSettingValue("https://support.google.com/a/answer/162106")]
        public string WizardOauthConsumerUrl
        {
            get { return (string)this["WizardOauthConsumerUrl"]; }
        }

        [global::System.Configuration.ApplicationScopedSetting]
        [global::System.Configuration.DefaultSettingValue("https://developers.google.com/identity/protocols/OAuth2ServiceAccount")]
        public string WizardTwoLeggedOauthUrl
        {
            get { return (string)this["WizardTwoLeggedOauthUrl"]; }
        }

        /// <summary>Base URI of the Google APIs (BaseClientService.Initializer.BaseUri); empty means Google's own.</summary>
        [global::System.Configuration.ApplicationScopedSetting]
        [global::System.Configuration.DefaultSettingValue("")]
        public string GoogleApiBaseUri
        {
            get { return (string)this["GoogleApiBaseUri"]; }
            set { this["GoogleApiBaseUri"] = value; }
        }

        /// <summary>OAuth token server URL of the service account; empty means Google's own.</summary>
        [global::System.Configuration.ApplicationScopedSetting]
        [global::System.Configuration.DefaultSettingValue("")]
        public string TokenServerUrl
        {
            get { return (string)this["TokenServerUrl"]; }
            set { this["TokenServerUrl"] = value; }
        }

        /// <summary>The token server that service-account credentials ask.</summary>
        public string TokenServer
        {
            get { return string.IsNullOrEmpty(TokenServerUrl) ? global::Google.Apis.Auth.OAuth2.GoogleAuthConsts.OidcTokenUrl : TokenServerUrl; }
        }

        /// <summary>The Drive v3 base URI for BaseClientService.Initializer.BaseUri; null means Google's own.</summary>
        public string DriveBaseUri
        {
            get { return string.IsNullOrEmpty(GoogleApiBaseUri) ? null : GoogleApiBaseUri.TrimEnd('/') + "/drive/v3/"; }
        }
    }
}
