namespace Resto.Front.Api.ZennoRa.Properties {
    
    
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "18.5.0.0")]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("https://stage.telemetry.work")]
        public string server {
            get {
                return ((string)(this["server"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("test-client")]
        public string login {
            get {
                return ((string)(this["login"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("PASSWORD_PLACEHOLDER")]
        public string password {
            get {
                return ((string)(this["password"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("<?xml version=\"1.0\" encoding=\"utf-16\"?>\r\n<ArrayOfString xmlns:xsd=\"http://ww" +
            "w.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\">\r\n " +
            " <string>71|Кофемашина71</string>\r\n  <string>210|Кофемашина71</string>\r\n  <string" +
            ">2130|Кофемашина71</string>\r\n  <string>391|Кофемашина71</string>\r\n  <string>395|" +
            "Кофемашина71</string>\r\n  <string>402|Кофемашина71</string>\r\n  <string>1812|Кофе" +
            "машина71</string>\r\n  <string>210|Кофемашина71</string>\r\n</ArrayOfString>")]
        public global::System.Collections.Specialized.StringCollection devices {
            get {
                return ((global::System.Collections.Specialized.StringCollection)(this["devices"]));
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public global::System.DateTime last_update {
            get {
                return ((global::System.DateTime)(this["last_update"]));
            }
            set {
                this["last_update"] = value;
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("<?xml version=\"1.0\" encoding=\"utf-16\"?>\r\n<ArrayOfString xmlns:xsd=\"http://ww" +
            "w.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\">\r\n " +
            " <string>343|343</string>\r\n  <string>460|460</string>\r\n  <string>409|409</string" +
            ">\r\n  <string>816|816</string>\r\n  <string>592|592</string>\r\n  <string>9543|9543" +
            "</string>\r\n  <string>9542|9542</string>\r\n  <string>339|339</string>\r\n  <string>" +
            "422|422</string>\r\n  <string>769|769</string>\r\n  <string>271|271</string>\r\n  <st" +
            "ring>593|593</string>\r\n  <string>743|743</string>\r\n  <string>600|600</string>\r\n " +
            " <string>273|273</string>\r\n  <string>331|331</string>\r\n  <string>9544|9544</stri" +
            "ng>\r\n  <string>862|862</string>\r\n  <string>742|742</string>\r\n  <string>747|747</" +
            "string>\r\n  <string>490|490</string>\r\n  <string>421|421</string>\r\n  <string>438|4" +
            "38</string>\r\n</ArrayOfString>")]
        public global::System.Collections.Specialized.StringCollection drinks {
            get {
                return ((global::System.Collections.Specialized.StringCollection)(this["drinks"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("00:05:00")]
        public global::System.TimeSpan timeout {
            get {
                return ((global::System.TimeSpan)(this["timeout"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("1")]
        public string table {
            get {
                return ((string)(this["table"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string order_type {
            get {
                return ((string)(this["order_type"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("CoffeePoint")]
        public string order_source {
            get {
                return ((string)(this["order_source"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool disable_auto_sync {
            get {
                return ((bool)(this["disable_auto_sync"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("180")]
        public int sales_storage_days {
            get {
                return ((int)(this["sales_storage_days"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string pin {
            get {
                return ((string)(this["pin"]));
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("30")]
        public int error_sales_storage_days {
            get {
                return ((int)(this["error_sales_storage_days"]));
            }
            set {
                this["error_sales_storage_days"] = value;
            }
        }
    }
}
