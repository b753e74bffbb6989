/*
 * Holds per-product start settings, a version string and a list of files or directories to clean
 * up, persisted through SettingsPersistenceBase under a .json file name. The constructor fixes the
 * file location from the product, and Default supplies version 0.0.0 with an empty list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using AssemblySuite.Elevator.Common;

namespace AssemblySuite.Elevator.Utilities
{
    public class StartAssemblySuiteSettingsPersistence : SettingsPersistenceBase<StartAssemblySuiteSettings>
    {
        public const string SettingsFileName = "startAssemblySuiteSettings.json";

        /// <summary>
        /// One file per product:
        /// LocalApplicationData\RALVOVIA\&lt;product&gt;\startAssemblySuiteSettings.json.
        /// </summary>
        public StartAssemblySuiteSettingsPersistence(RalvoviaProduct product) :
            base(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RALVOVIA", product.ToString(), SettingsFileName))
        {
        }

        protected override StartAssemblySuiteSettings Default()
        {
            // A fresh mutable list, so AddCleanUpItem can append to it.
            return new StartAssemblySuiteSettings("0.0.0", new List<string>());
        }
    }

    public class StartAssemblySuiteSettings
    {
        public StartAssemblySuiteSettings(string version, List<string> cleanUpItems)
        {
            Version = version;
            CleanUpItems = cleanUpItems;
        }

        public string Version { get; private set; }

        public List<string> CleanUpItems { get; private set; }

        public void SetVersion(string version)
        {
            Version = version;
        }

        public void AddCleanUpItem(string fileOrDirectory)
        {
            // Appends without checking for duplicates, so the same path can be listed twice.
            CleanUpItems.Add(fileOrDirectory);
        }

        public void SetCleanUpItems(IEnumerable<string> cleanUpItems)
        {
            // Copies the sequence into a new list, so later changes to the caller's collection do
            // not reach these settings.
            CleanUpItems = new List<string>(cleanUpItems);
        }
    }
}
