namespace Resto.Front.Api.BillivIntegrationPlugin.Properties {
    
    
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "17.10.0.0")]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("https://api.staging.billiv.fr/api/")]
        public string BillivUrl {
            get {
                return ((string)(this["BillivUrl"]));
            }
            set {
                this["BillivUrl"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("USD")]
        public string CurrencyCode {
            get {
                return ((string)(this["CurrencyCode"]));
            }
            set {
                this["CurrencyCode"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Welcome to  Store!")]
        public string HeaderMessage {
            get {
                return ((string)(this["HeaderMessage"]));
            }
            set {
                this["HeaderMessage"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Thank you!")]
        public string FooterMessage {
            get {
                return ((string)(this["FooterMessage"]));
            }
            set {
                this["FooterMessage"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string MerchantApeInfo {
            get {
                return ((string)(this["MerchantApeInfo"]));
            }
            set {
                this["MerchantApeInfo"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string MerchantLogoImgPathURLInfo {
            get {
                return ((string)(this["MerchantLogoImgPathURLInfo"]));
            }
            set {
                this["MerchantLogoImgPathURLInfo"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string MerchantSiretInfo {
            get {
                return ((string)(this["MerchantSiretInfo"]));
            }
            set {
                this["MerchantSiretInfo"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("00:00:15")]
        public global::System.TimeSpan CloseQRCodeTimeOut {
            get {
                return ((global::System.TimeSpan)(this["CloseQRCodeTimeOut"]));
            }
            set {
                this["CloseQRCodeTimeOut"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("00:00:05")]
        public global::System.TimeSpan CloseQRCodeOrderScreenTimeOut {
            get {
                return ((global::System.TimeSpan)(this["CloseQRCodeOrderScreenTimeOut"]));
            }
            set {
                this["CloseQRCodeOrderScreenTimeOut"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string BillivAPIKey {
            get {
                return ((string)(this["BillivAPIKey"]));
            }
            set {
                this["BillivAPIKey"] = value;
            }
        }
    }
}
