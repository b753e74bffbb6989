/*
 * Removes the product's file association from one registry root. It first finds the extension keys
 * under Software\Classes whose default value is the product's ProgId and deletes them, then
 * deletes the ProgId key itself.
 */
using System;
using System.Linq;
using Microsoft.Win32;

namespace AssemblySuite.Elevator.Common
{
    /// <summary>
    /// The product's file association: the ProgId Software\Classes\&lt;product&gt; and the
    /// extension keys whose default value names it.
    /// </summary>
    public class RegisterFileAssociationHelper
    {
        private readonly RalvoviaProduct product;

        public RegisterFileAssociationHelper(RalvoviaProduct product)
        {
            this.product = product;
        }

        public void RemoveFileAssociation(RegistryKey root)
        {
            using (var classes = root.OpenSubKey(@"Software\Classes", true))
            {
                // With no Classes key under this root nothing is registered, so it returns without
                // error.
                if (classes == null)
                {
                    return;
                }

                var progId = product.ToString();
                // Only keys starting with '.' whose default value equals the ProgId, ignoring
                // case; an extension pointing to another ProgId is kept.
                var extensions = classes.GetSubKeyNames()
                    .Where(name => name.StartsWith(".") && progId.Equals(ReadDefaultValue(classes, name), StringComparison.OrdinalIgnoreCase))
                    .ToList();

                foreach (var extension in extensions)
                {
                    classes.DeleteSubKeyTree(extension, false);
                }

                // With false, a missing ProgId key is no error.
                classes.DeleteSubKeyTree(progId, false);
            }
        }

        private static string ReadDefaultValue(RegistryKey parent, string name)
        {
            using (var key = parent.OpenSubKey(name))
            {
                // Null for a missing key or a non-string default value, which never matches the
                // ProgId.
                return key?.GetValue(null) as string;
            }
        }
    }
}
