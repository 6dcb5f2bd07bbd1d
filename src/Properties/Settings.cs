/*
 * Gives typed access to the plugin's configuration through ApplicationSettingsBase. Each property
 * reads or writes the value stored under its own name, falling back to its DefaultSettingValue
 * attribute when the configuration holds none. Application-scoped properties are read-only at
 * runtime. The user-scoped last_update and error_sales_storage_days have setters, and their values
 * are kept per user when the settings are saved.
 */
namespace Resto.Front.Api.ZennoRa.Properties {
    
    
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "18.10.0.0")]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        /// <summary>
        /// Created once when the class is first used; Synchronized wraps it so that property reads
        /// and writes from several threads are serialized.
        /// </summary>
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        /// <summary>
        /// Shared instance used for reading and writing the settings.
        /// </summary>
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        /// <summary>
        /// String base address, read-only at runtime, with a fixed host as its default.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("https://stage.telemetry.work")]
        public string server {
            get {
                return ((string)(this["server"]));
            }
        }
        
        /// <summary>
        /// Empty by default; a value has to come from the configuration file.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string login {
            get {
                return ((string)(this["login"]));
            }
        }
        
        /// <summary>
        /// Empty by default, like login.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string password {
            get {
                return ((string)(this["password"]));
            }
        }
        
        /// <summary>
        /// The default is a StringCollection serialized as XML with eight entries, each made of two
        /// parts joined by a pipe; this class returns the entries unparsed.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("<?xml version=\"1.0\" encoding=\"utf-16\"?>\r\n<ArrayOfString xmlns:xsd=\"http://www.w3.org" +
            "/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\">\r\n  " +
            "<string>71|Кофемашина71</string>\r\n  <string>210|Кофемашина71</string>\r\n  <strin" +
            "g>2130|Кофемашина71</string>\r\n  <string>391|Кофемашина71</string>\r\n  <string>395" +
            "|Кофемашина71</string>\r\n  <string>402|Кофемашина71</string>\r\n  <string>1812|Кофе" +
            "машина71</string>\r\n  <string>210|Кофемашина71</string>\r\n</ArrayOfString>")]
        public global::System.Collections.Specialized.StringCollection devices {
            get {
                return ((global::System.Collections.Specialized.StringCollection)(this["devices"]));
            }
        }
        
        /// <summary>
        /// User-scoped DateTime with a setter so it can be updated at runtime; it has no default
        /// value attribute.
        /// </summary>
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
        
        /// <summary>
        /// Same XML StringCollection form as devices, with 23 pipe-joined entries whose two parts
        /// are equal in every default entry.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("<?xml version=\"1.0\" encoding=\"utf-16\"?>\r\n<ArrayOfString xmlns:xsd=\"http://www.w3.org" +
            "/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\">\r\n  " +
            "<string>343|343</string>\r\n  <string>460|460</string>\r\n  <string>409|409</string" +
            ">\r\n  <string>816|816</string>\r\n  <string>592|592</string>\r\n  <string>9543|9543" +
            "</string>\r\n  <string>9542|9542</string>\r\n  <string>339|339</string>\r\n  <string" +
            ">422|422</string>\r\n  <string>769|769</string>\r\n  <string>271|271</string>\r\n  <" +
            "string>593|593</string>\r\n  <string>743|743</string>\r\n  <string>600|600</string>" +
            "\r\n  <string>273|273</string>\r\n  <string>331|331</string>\r\n  <string>9544|9544</" +
            "string>\r\n  <string>862|862</string>\r\n  <string>742|742</string>\r\n  <string>747|" +
            "747</string>\r\n  <string>490|490</string>\r\n  <string>421|421</string>\r\n  <string" +
            ">438|438</string>\r\n</ArrayOfString>")]
        public global::System.Collections.Specialized.StringCollection drinks {
            get {
                return ((global::System.Collections.Specialized.StringCollection)(this["drinks"]));
            }
        }
        
        /// <summary>
        /// Parsed from the text 00:05:00 as a TimeSpan of five minutes.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("00:05:00")]
        public global::System.TimeSpan timeout {
            get {
                return ((global::System.TimeSpan)(this["timeout"]));
            }
        }
        
        /// <summary>
        /// Kept as a string with default "1", not as a number.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("1")]
        public string table {
            get {
                return ((string)(this["table"]));
            }
        }
        
        /// <summary>
        /// Empty string by default.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string order_type {
            get {
                return ((string)(this["order_type"]));
            }
        }
        
        /// <summary>
        /// String with a non-empty default name.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("CoffeePoint")]
        public string order_source {
            get {
                return ((string)(this["order_source"]));
            }
        }
        
        /// <summary>
        /// Defaults to false; read-only at runtime like the other application-scoped settings.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool disable_auto_sync {
            get {
                return ((bool)(this["disable_auto_sync"]));
            }
        }
        
        /// <summary>
        /// Whole number of days, 180 by default.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("180")]
        public int sales_storage_days {
            get {
                return ((int)(this["sales_storage_days"]));
            }
        }
        
        /// <summary>
        /// Empty string by default, read as text rather than as a number.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string pin {
            get {
                return ((string)(this["pin"]));
            }
        }
        
        /// <summary>
        /// User-scoped, 30 days by default; unlike sales_storage_days it can be changed at runtime
        /// and saved per user.
        /// </summary>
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
