using System.Text.RegularExpressions;

namespace AssemblySuite.Elevator.Common
{
    public static class Constants
    {
        /// <summary>
        /// A version folder in the base path: "2.4.1" or "release-2.4.1", two to four parts, as
        /// Version.TryParse reads them.
        /// </summary>
        public static readonly Regex InstallationDirRegex = new Regex(@"^(release-)?\d+(\.\d+){1,3}$");

        /// <summary>
        /// The explicit AppUserModelID that groups the Elevator's windows on the taskbar.
        /// </summary>
        public const string AppUserModelId = "RALVOVIA.AssemblySuite";

        /// <summary>
        /// AES-256 key and IV of the --ProxyEncrypted form.
        /// </summary>
        public static readonly byte[] ProxyEncryptionKey =
        {
            0x3b, 0x91, 0x5e, 0x07, 0xc4, 0x28, 0xaf, 0x62, 0x19, 0xd3, 0x8e, 0x40, 0x75, 0xea, 0x2c, 0x96,
            0x0f, 0x6b, 0xb8, 0x53, 0xe1, 0x3a, 0x7d, 0xc9, 0x24, 0x88, 0x5f, 0x12, 0xa7, 0xdc, 0x69, 0x31
        };

        public static readonly byte[] ProxyEncryptionIV =
        {
            0x8c, 0x14, 0x6e, 0xd2, 0x39, 0xa5, 0x07, 0xfb, 0x52, 0xc8, 0x1d, 0x93, 0x66, 0x2e, 0xb0, 0x4a
        };
    }
}
