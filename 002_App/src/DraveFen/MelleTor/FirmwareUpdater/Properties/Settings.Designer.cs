using System.Runtime.CompilerServices;
using System.Configuration;
using System.CodeDom.Compiler;
namespace DraveFen.MelleTor.FirmwareUpdater.Properties {
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "11.0.0.0")]
    internal sealed class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        private static DraveFen.MelleTor.FirmwareUpdater.Properties.Settings defaultInstance = ((Settings)(global::System.Configuration.SettingsBase.Synchronized((SettingsBase) new Settings())));
        
        public Settings() {
        }
        
        public static DraveFen.MelleTor.FirmwareUpdater.Properties.Settings Default {
            get {
                return defaultInstance;
            }
        }
    }
}
