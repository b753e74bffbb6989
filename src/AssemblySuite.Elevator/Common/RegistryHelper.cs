/*
 * Undoes one product's registration in HKLM or HKCU: first the uninstall entry, then the file
 * association through RegisterFileAssociationHelper. Each step has its own try, so a failure is
 * logged and the other step still runs.
 */
using System;
using Microsoft.Win32;

namespace AssemblySuite.Elevator.Common
{
    /// <summary>
    /// Removes what the installation registered: the uninstall entry and the file association,
    /// in HKLM for a global installation, else in HKCU.
    /// </summary>
    public class RegistryHelper
    {
        private readonly RalvoviaProduct product;
        private readonly RegisterFileAssociationHelper registerFileAssociationHelper;
        private readonly Logger logger;

        public RegistryHelper(RalvoviaProduct product, RegisterFileAssociationHelper registerFileAssociationHelper, Logger logger)
        {
            this.product = product;
            this.registerFileAssociationHelper = registerFileAssociationHelper;
            this.logger = logger;
        }

        public void RemoveRegistryEntry(bool isGlobal)
        {
            var root = isGlobal ? Registry.LocalMachine : Registry.CurrentUser;

            try
            {
                // With false, an entry that is already gone is no error.
                root.DeleteSubKeyTree($@"Software\Microsoft\Windows\CurrentVersion\Uninstall\{product}", false);
            }
            catch (Exception ex)
            {
                logger.Log("Could not remove the uninstall entry", ex);
            }

            try
            {
                // The same root is passed, so the association is removed from the hive the
                // uninstall entry was in.
                registerFileAssociationHelper.RemoveFileAssociation(root);
            }
            catch (Exception ex)
            {
                logger.Log("Could not remove the file association", ex);
            }
        }
    }
}
