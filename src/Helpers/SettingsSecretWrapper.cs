using System;

namespace Brarovo.Front.Api.TallaRel.Helpers
{
    /// <summary>
    /// Helper class to read settings, some with fallback defaults
    /// </summary>
    public static class SettingsSecretWrapper
    {
        /// <summary>
        /// Token, CloudApiKey and SecretKeyStore return their stored setting, or the matching constant below
        /// when the setting is null, empty or whitespace only; Pin and AccessKeyStore return theirs as stored.
        /// </summary>
        internal const string DefaultToken = "<TOKEN_PLACEHOLDER>";
        internal const string DefaultCloudApiKey = "<CLOUD_API_KEY_PLACEHOLDER>";
        internal const string DefaultSecretKeyStore = "<SECRET_KEY_PLACEHOLDER>";

        public static string Pin
        {
            get => Properties.Settings.Default.pin;
        }

        public static string Token
        {
            get => WithDefault(Properties.Settings.Default.token, DefaultToken);
        }

        public static string CloudApiKey
        {
            get => WithDefault(Properties.Settings.Default.cloud_api_key, DefaultCloudApiKey);
        }

        public static string AccessKeyStore
        {
            get => Properties.Settings.Default.access_key_store;
        }

        public static string SecretKeyStore
        {
            get => WithDefault(Properties.Settings.Default.secret_key_store, DefaultSecretKeyStore);
        }

        /// <summary>
        /// Returned as stored, with no fallback, so an unset value reads as Guid.Empty.
        /// </summary>
        public static Guid UserId
        {
            get => Properties.Settings.Default.user_id;
        }

        /// <summary>
        /// Whitespace-only counts as unset, so a value of blank spaces never overrides the default.
        /// </summary>
        private static string WithDefault(string value, string defaultValue)
        {
            return string.IsNullOrWhiteSpace(value) ? defaultValue : value;
        }
    }
}
