namespace Brarovo.Front.Api.TallaRel.Properties
{

    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "14.0.0.0")]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase
    {

        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

        public static Settings Default
        {
            get
            {
                return defaultInstance;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string access_key_store
        {
            get
            {
                return ((string)(this["access_key_store"]));
            }
            set
            {
                this["access_key_store"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string api_key
        {
            get
            {
                return ((string)(this["api_key"]));
            }
            set
            {
                this["api_key"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string before_qr_text
        {
            get
            {
                return ((string)(this["before_qr_text"]));
            }
            set
            {
                this["before_qr_text"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("00:05:00")]
        public global::System.TimeSpan booking_timeout
        {
            get
            {
                return ((global::System.TimeSpan)(this["booking_timeout"]));
            }
            set
            {
                this["booking_timeout"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool close_order_on_payment
        {
            get
            {
                return ((bool)(this["close_order_on_payment"]));
            }
            set
            {
                this["close_order_on_payment"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string cloud_api_key
        {
            get
            {
                return ((string)(this["cloud_api_key"]));
            }
            set
            {
                this["cloud_api_key"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("https://api-ru.iiko.services/api/1/")]
        public string cloud_api_url
        {
            get
            {
                return ((string)(this["cloud_api_url"]));
            }
            set
            {
                this["cloud_api_url"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string cloud_org_id
        {
            get
            {
                return ((string)(this["cloud_org_id"]));
            }
            set
            {
                this["cloud_org_id"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string customer_qr_type
        {
            get
            {
                return ((string)(this["customer_qr_type"]));
            }
            set
            {
                this["customer_qr_type"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string customer_qr_url
        {
            get
            {
                return ((string)(this["customer_qr_url"]));
            }
            set
            {
                this["customer_qr_url"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool disable_manual_proceed_payment
        {
            get
            {
                return ((bool)(this["disable_manual_proceed_payment"]));
            }
            set
            {
                this["disable_manual_proceed_payment"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool disable_websocet
        {
            get
            {
                return ((bool)(this["disable_websocet"]));
            }
            set
            {
                this["disable_websocet"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string dop_init_string
        {
            get
            {
                return ((string)(this["dop_init_string"]));
            }
            set
            {
                this["dop_init_string"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool enable_plugin_payment
        {
            get
            {
                return ((bool)(this["enable_plugin_payment"]));
            }
            set
            {
                this["enable_plugin_payment"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool iiko_card_loyalty
        {
            get
            {
                return ((bool)(this["iiko_card_loyalty"]));
            }
            set
            {
                this["iiko_card_loyalty"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("300000")]
        public int initial_timeout
        {
            get
            {
                return ((int)(this["initial_timeout"]));
            }
            set
            {
                this["initial_timeout"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int loyalty_module_id
        {
            get
            {
                return ((int)(this["loyalty_module_id"]));
            }
            set
            {
                this["loyalty_module_id"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool multi_entity_enabled
        {
            get
            {
                return ((bool)(this["multi_entity_enabled"]));
            }
            set
            {
                this["multi_entity_enabled"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("-1")]
        public int need_blocks
        {
            get
            {
                return ((int)(this["need_blocks"]));
            }
            set
            {
                this["need_blocks"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string pin
        {
            get
            {
                return ((string)(this["pin"]));
            }
            set
            {
                this["pin"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string pos_id
        {
            get
            {
                return ((string)(this["pos_id"]));
            }
            set
            {
                this["pos_id"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("<?xml version=\"1.0\" encoding=\"utf-16\"?>\r\n<ArrayOfString xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" />")]
        public global::System.Collections.Specialized.StringCollection pos_inn
        {
            get
            {
                return ((global::System.Collections.Specialized.StringCollection)(this["pos_inn"]));
            }
            set
            {
                this["pos_inn"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("COM1")]
        public string qr_display_com
        {
            get
            {
                return ((string)(this["qr_display_com"]));
            }
            set
            {
                this["qr_display_com"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int qr_display_type
        {
            get
            {
                return ((int)(this["qr_display_type"]));
            }
            set
            {
                this["qr_display_type"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool remove_reserve_after_timeout
        {
            get
            {
                return ((bool)(this["remove_reserve_after_timeout"]));
            }
            set
            {
                this["remove_reserve_after_timeout"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string secret_key_store
        {
            get
            {
                return ((string)(this["secret_key_store"]));
            }
            set
            {
                this["secret_key_store"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string server
        {
            get
            {
                return ((string)(this["server"]));
            }
            set
            {
                this["server"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool show_current_group
        {
            get
            {
                return ((bool)(this["show_current_group"]));
            }
            set
            {
                this["show_current_group"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool show_waiter_notification
        {
            get
            {
                return ((bool)(this["show_waiter_notification"]));
            }
            set
            {
                this["show_waiter_notification"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string token
        {
            get
            {
                return ((string)(this["token"]));
            }
            set
            {
                this["token"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("00000000-0000-0000-0000-000000000000")]
        public global::System.Guid user_id
        {
            get
            {
                return ((global::System.Guid)(this["user_id"]));
            }
            set
            {
                this["user_id"] = value;
            }
        }

        /// <summary>
        /// Address of the ELSAVIA service. Application-scoped: it comes from the till's config file and is not
        /// changed by the service's own config.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string ws_url
        {
            get
            {
                return ((string)(this["ws_url"]));
            }
        }
    }
}
