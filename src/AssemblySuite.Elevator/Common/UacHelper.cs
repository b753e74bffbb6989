using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Security.Principal;
using Microsoft.Win32;

namespace AssemblySuite.Elevator.Common
{
    public static class UacHelper
    {
        public static bool IsRunAsAdministrator()
        {
            using (var identity = WindowsIdentity.GetCurrent())
            {
                return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
            }
        }

        /// <summary>
        /// True when UAC is on, so "runas" can ask for consent or for an administrator's
        /// credentials.
        /// </summary>
        public static bool CanUserElevate()
        {
            return Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System", "EnableLUA", 0) is int enableLua
                && enableLua != 0;
        }

        /// <summary>
        /// Starts this executable again as administrator with the given arguments and ends this
        /// process, with exit code 5 when the UAC prompt was refused.
        /// </summary>
        public static void ElevateAndRestart(string arguments)
        {
            var exitCode = 0;
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = Process.GetCurrentProcess().MainModule.FileName,
                    Arguments = arguments,
                    Verb = "runas",
                    UseShellExecute = true
                });
            }
            catch (Win32Exception)
            {
                exitCode = 5;
            }

            Environment.Exit(exitCode);
        }
    }
}
