/*
 * Works out which product and install location apply to this run. It loads the installed settings
 * from the current directory, lets a --Product override replace the stored product, and derives
 * the installation paths and the current user's installation directory for that product.
 * Everything is returned together in the immutable Parameters struct.
 */
using AssemblySuite.Elevator.Common;

namespace AssemblySuite.Elevator.Shell
{
    public readonly struct Parameters
    {
        public Parameters(
            RalvoviaProduct product,
            InstallAssemblySuiteSettings installSettings,
            InstallationPaths installationPaths,
            string basePath)
        {
            Product = product;
            InstallSettings = installSettings;
            InstallationPaths = installationPaths;
            BasePath = basePath;
        }

        public RalvoviaProduct Product { get; }
        public InstallAssemblySuiteSettings InstallSettings { get; }
        public InstallationPaths InstallationPaths { get; }
        public string BasePath { get; }
    }

    public static class DetermineInstallParameters
    {
        public static Parameters ForArguments(ElevatorArguments arguments)
        {
            var installedSettingsFile = InstallAssemblySuiteSettingsPersistence.LoadFromCurrentDirectory();

            var defaultProduct = installedSettingsFile.Product;

            // The override wins whenever it is present; otherwise the product recorded in the
            // settings file is used.
            var product = arguments.ProductOverride ?? defaultProduct;

            var installPaths = new InstallationPaths(product);
            var basePath = installPaths.GetInstallationDirectoryForCurrentUser();

            return new Parameters(product, installedSettingsFile, installPaths, basePath);
        }
    }
}
