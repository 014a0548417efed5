using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Linq;
using System.Reflection;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Brarovo.Front.Api.TallaRel.Helpers;
using Brarovo.Front.Api.TallaRel.Models;
using Brarovo.Front.Api.TallaRel.Properties;

namespace Brarovo.Front.Api.TallaRel
{
    /// <summary>
    /// The plug-in's settings as the service sees them: read, written from the service's config,
    /// and fetched after apply_server_config.
    /// </summary>
    public partial class Websocket
    {
        /// <summary>
        /// How long FetchConfigToApply waits for the service's fetch_config_to_apply reply.
        /// </summary>
        private static readonly TimeSpan FetchConfigTimeout = TimeSpan.FromSeconds(30);

        private static readonly object SettingsSync = new object();

        /// <summary>
        /// Asks the service for the config to apply and waits until the fetch_config_to_apply reply
        /// has been saved (handle clears waiting_settings then) or the timeout passes. It runs on the
        /// task of the apply_server_config message; the reply is handled on another one.
        /// </summary>
        private void FetchConfigToApply()
        {
            var request = new StandartRequest
            {
                method = "fetch_config_to_apply",
                id = Guid.NewGuid().ToString(),
                success = true
            };
            var requestString = JsonConvert.SerializeObject(request, new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore
            });

            // Set before the send, so a quick reply can't clear it before it is set.
            waiting_settings = true;
            try
            {
                PluginContext.Log.Info("Запрашиваем настройки: " + requestString);
                Send(requestString);
            }
            catch (Exception ex)
            {
                waiting_settings = false;
                ErrorLog.Write("fetch_config_to_apply: не удалось запросить настройки", ex);
                return;
            }

            var deadline = DateTime.UtcNow + FetchConfigTimeout;
            while (waiting_settings && !disposed && DateTime.UtcNow < deadline)
                Thread.Sleep(100);

            if (waiting_settings)
            {
                waiting_settings = false;
                PluginContext.Log.Warn($"fetch_config_to_apply: сервис не прислал настройки за {FetchConfigTimeout}, ожидание сброшено");
            }
            else
            {
                PluginContext.Log.Info("fetch_config_to_apply: ожидание настроек завершено");
            }
        }

        /// <summary>
        /// Writes the config the service sent into the settings and saves them. Keys that can't be
        /// applied are skipped and logged, so one unknown key doesn't lose the rest.
        /// </summary>
        private void ParseSettingsAndSave(Body data)
        {
            var skipped = WriteSettings(data.config);
            PluginContext.Log.Info("fetch_config_to_apply: настройки сохранены, пропущены: " + (skipped.Any() ? string.Join(", ", skipped) : "нет"));
        }

        /// <summary>
        /// Every setting of the plug-in, name to current value, as get_config and the GetConfig
        /// terminal operation report it. Lists come out as JSON arrays, TimeSpan as "hh:mm:ss".
        /// </summary>
        internal static JToken GetCurrentConfig()
        {
            var config = new JObject();
            foreach (var property in Settings.Default.Properties.Cast<SettingsProperty>().OrderBy(x => x.Name))
            {
                var value = Settings.Default[property.Name];
                config[property.Name] = value == null ? JValue.CreateNull() : JToken.FromObject(value);
            }
            return config;
        }

        /// <summary>
        /// Applies the config of set_config (locally or through the SetConfig terminal operation) and
        /// saves it. The keys it could not apply are returned in not_applied, next to the settings as
        /// they are after the save.
        /// </summary>
        internal static RemoteConfigResponse ApplyConfig(Models.Config config)
        {
            var notApplied = WriteSettings(config);
            return new RemoteConfigResponse
            {
                config = GetCurrentConfig(),
                not_applied = notApplied
            };
        }

        /// <summary>
        /// Writes each key of the config into the setting of the same name, then saves. Returns the
        /// keys it left out: an unknown name, a setting the service may not change (read-only or
        /// application-scoped, such as ws_url) or a value that doesn't convert to the setting's type.
        /// </summary>
        private static List<string> WriteSettings(Models.Config config)
        {
            var notApplied = new List<string>();
            // set_config, SetConfig and fetch_config_to_apply may arrive at once; two saves of the
            // settings file at the same time fail, so writes and saves take turns.
            lock (SettingsSync)
            {
                // A config object with no keys leaves DynamicKeys null.
                foreach (var pair in config.DynamicKeys ?? new Dictionary<string, JToken>())
                {
                    var reason = TryWriteSetting(pair.Key, pair.Value);
                    if (reason == null)
                        continue;
                    notApplied.Add(pair.Key);
                    PluginContext.Log.Warn($"Настройка {pair.Key} не применена: {reason}");
                }
                Settings.Default.Save();
            }
            return notApplied;
        }

        /// <summary>
        /// Null when the value was written, otherwise why not.
        /// </summary>
        private static string TryWriteSetting(string name, JToken value)
        {
            var setting = Settings.Default.Properties[name];
            if (setting == null)
                return "нет такой настройки";
            // The generated property of an application-scoped setting has no setter.
            var property = typeof(Settings).GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
            if (property == null || !property.CanWrite || property.IsDefined(typeof(ApplicationScopedSettingAttribute), false))
                return "настройка только для чтения";
            if (!TryConvertSetting(value, setting.PropertyType, out var converted))
                return $"значение {value.ToString(Formatting.None)} не приводится к типу {setting.PropertyType.Name}";
            Settings.Default[name] = converted;
            return null;
        }

        /// <summary>
        /// Converts a JSON value to a setting's type: string, bool, int, TimeSpan ("hh:mm:ss"), Guid,
        /// or a string list from a JSON array. null fits only a string setting.
        /// </summary>
        private static bool TryConvertSetting(JToken value, Type type, out object converted)
        {
            converted = null;
            try
            {
                if (type == typeof(StringCollection))
                {
                    if (value.Type != JTokenType.Array)
                        return false;
                    var list = new StringCollection();
                    list.AddRange(value.Select(x => (string)x).ToArray());
                    converted = list;
                    return true;
                }
                if (value.Type == JTokenType.Null)
                    return type == typeof(string);
                converted = value.ToObject(type);
                return true;
            }
            catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is ArgumentException
                                       || ex is OverflowException || ex is JsonException)
            {
                return false;
            }
        }
    }
}
