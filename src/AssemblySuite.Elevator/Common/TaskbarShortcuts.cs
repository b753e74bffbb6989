using System.Runtime.InteropServices;

namespace AssemblySuite.Elevator.Common
{
    public static class TaskbarShortcuts
    {
        /// <summary>
        /// Gives this process the AppUserModelID of Constants; throws when shell32 refuses it.
        /// </summary>
        public static void SetAppModelId()
        {
            SetCurrentProcessExplicitAppUserModelID(Constants.AppUserModelId);
        }

        [DllImport("shell32.dll", PreserveSig = false)]
        private static extern void SetCurrentProcessExplicitAppUserModelID([MarshalAs(UnmanagedType.LPWStr)] string appId);
    }
}
