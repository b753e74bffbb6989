/*
 * Builds the folders and shortcut files of one product from Windows special folders: its local
 * base path, its roaming folder, its Program Files folder and its desktop and Start-menu
 * shortcuts. The all-users variants take the current user's folder, turn it into a path relative
 * to the user profile, and look for that same path in every folder beside that profile.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace AssemblySuite.Elevator.Common
{
    /// <summary>
    /// Where a product is installed, keeps its roaming data and has its shortcuts.
    /// </summary>
    public class InstallationPaths
    {
        private readonly RalvoviaProduct product;

        public InstallationPaths(RalvoviaProduct product)
        {
            this.product = product;
        }

        /// <summary>
        /// LocalApplicationData\RALVOVIA\&lt;product&gt;: the base path of the versions, the settings
        /// files and the log.
        /// </summary>
        public string GetInstallationDirectoryForCurrentUser()
        {
            // The enum name is the last folder, so RalvoviaProduct.AssemblySuite ends the path
            // with \AssemblySuite.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RALVOVIA", product.ToString());
        }

        /// <summary>
        /// ApplicationData\TAKTIQ\&lt;product&gt;, which holds the customizing file.
        /// </summary>
        public string GetRoamingDirectoryForCurrentUser()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TAKTIQ", product.ToString());
        }

        public IEnumerable<DirectoryInfo> GetInstallationDirectoryForAllUsers()
        {
            // Relies on the current user's folder lying inside the user profile, since
            // InEveryUserProfile cuts the profile path's length off its start.
            return InEveryUserProfile(GetInstallationDirectoryForCurrentUser());
        }

        public IEnumerable<DirectoryInfo> GetRoamingDirectoryForAllUsers()
        {
            return InEveryUserProfile(GetRoamingDirectoryForCurrentUser());
        }

        public string GetProgramFilesDirectory()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "RALVOVIA", product.ToString());
        }

        public string GetDesktopShortcutForCurrentUser() => Shortcut(Environment.SpecialFolder.DesktopDirectory, "");

        public string GetStartMenuShortCutForCurrentUser() => Shortcut(Environment.SpecialFolder.Programs, "");

        /// <summary>
        /// The suffix goes before the extension, so this gives "AssemblySuite Repair.lnk" in the
        /// user's Start-menu Programs folder.
        /// </summary>
        public string GetStartMenuRepairShortCutForCurrentUser() => Shortcut(Environment.SpecialFolder.Programs, " Repair");

        /// <summary>
        /// The Common* folders are the all-users counterparts of the folders used above.
        /// </summary>
        public string GetDesktopShortcutForAllUsers() => Shortcut(Environment.SpecialFolder.CommonDesktopDirectory, "");

        public string GetStartMenuShortCutForAllUsers() => Shortcut(Environment.SpecialFolder.CommonPrograms, "");

        public string GetStartMenuRepairShortCutForAllUsers() => Shortcut(Environment.SpecialFolder.CommonPrograms, " Repair");

        private string Shortcut(Environment.SpecialFolder folder, string suffix)
        {
            return Path.Combine(Environment.GetFolderPath(folder), $"{product}{suffix}.lnk");
        }

        /// <summary>
        /// The same folder, relative to the profile, in each profile beside the current user's
        /// that has it.
        /// </summary>
        private static IEnumerable<DirectoryInfo> InEveryUserProfile(string currentUserDirectory)
        {
            var profile = new DirectoryInfo(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
            var relativePath = currentUserDirectory.Substring(profile.FullName.Length).TrimStart(Path.DirectorySeparatorChar);

            // profile.Parent is the folder that holds the profiles, such as C:\Users. Every
            // subfolder is tried, the current user's own included, and only existing paths are
            // kept. ToList checks them once, at call time.
            return profile.Parent.GetDirectories()
                .Select(userProfile => new DirectoryInfo(Path.Combine(userProfile.FullName, relativePath)))
                .Where(directory => directory.Exists)
                .ToList();
        }
    }
}
