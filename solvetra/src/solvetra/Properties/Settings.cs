/*
 * Gives typed access to user-scoped application settings through one shared, synchronized Settings
 * instance. Each property reads or writes the indexer entry of the same name, casts it to string
 * and defaults to an empty string. Window geometry and the attachment signing method are therefore
 * all stored as text and must be parsed by callers. Values changed through the setters stay in
 * memory until ApplicationSettingsBase.Save is called.
 */
using System.Configuration;

namespace solvetra.Properties
{
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()
     , global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "17.9.0.0")]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase
    {

        /// <summary>
        /// Synchronized wraps the instance so that access from several threads is serialized.
        /// </summary>
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

        /// <summary>
        /// Every caller shares this one instance, so a value set anywhere is visible everywhere in
        /// the process.
        /// </summary>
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
        public string AttachmentSignMethod
        {
            get
            {
                // The cast works because the setting is declared as a string; an unset value comes
                // back as the empty default.
                return ((string)(this["AttachmentSignMethod"]));
            }
            set
            {
                this["AttachmentSignMethod"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string WindowPositionX
        {
            get
            {
                // Stored as text, so callers must convert it to a number; it is empty until a
                // value is saved.
                return ((string)(this["WindowPositionX"]));
            }
            set
            {
                this["WindowPositionX"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string WindowPositionY
        {
            get
            {
                return ((string)(this["WindowPositionY"]));
            }
            set
            {
                this["WindowPositionY"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string WindowWidth
        {
            get
            {
                return ((string)(this["WindowWidth"]));
            }
            set
            {
                this["WindowWidth"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string WindowHeight
        {
            get
            {
                return ((string)(this["WindowHeight"]));
            }
            set
            {
                this["WindowHeight"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string WindowMaximized
        {
            get
            {
                // Also stored as text rather than as a bool, so callers must parse it.
                return ((string)(this["WindowMaximized"]));
            }
            set
            {
                this["WindowMaximized"] = value;
            }
        }
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string WindowScreen
        {
            get
            {
                // A plain string with an empty default, read and written like the other window
                // settings.
                return ((string)(this["WindowScreen"]));
            }
            set
            {
                this["WindowScreen"] = value;
            }
        }
    }
}
