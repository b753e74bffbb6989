using System.IO;

namespace AssemblySuite.Elevator.Common
{
    /// <summary>
    /// What the installation chose: the product, the version and the web proxy, which a repair or
    /// a new download uses again.
    /// </summary>
    public class InstallAssemblySuiteSettings
    {
        public RalvoviaProduct Product { get; set; }

        public string TargetVersion { get; set; }

        public string WebProxyServer { get; set; }

        public string WebProxyUsername { get; set; }

        public string WebProxyPassword { get; set; }

        public string WebProxyDomain { get; set; }
    }

    public class InstallAssemblySuiteSettingsPersistence : SettingsPersistenceBase<InstallAssemblySuiteSettings>
    {
        public const string SettingsFileName = "installAssemblySuiteSettings.json";

        public InstallAssemblySuiteSettingsPersistence(string directory) :
            base(Path.Combine(directory, SettingsFileName))
        {
        }

        /// <summary>
        /// The settings file in the current directory, or the defaults when there is none.
        /// </summary>
        public static InstallAssemblySuiteSettings LoadFromCurrentDirectory()
        {
            return new InstallAssemblySuiteSettingsPersistence(Directory.GetCurrentDirectory()).LoadOrDefault();
        }

        protected override InstallAssemblySuiteSettings Default()
        {
            return new InstallAssemblySuiteSettings { Product = RalvoviaProduct.AssemblySuite };
        }
    }
}
