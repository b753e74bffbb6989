/*
 * Turns the elevator's command line into typed settings and can rebuild a command line from them.
 * The constructor scans the arguments once: bare flags set booleans, and value options read the
 * next argument and skip past it. After construction, only the proxy, the target version and the
 * calling process id can change, through the Change methods. ToString writes the current state
 * back out as option text.
 */
using System;
using System.Collections.Generic;
using System.Net;
using AssemblySuite.Elevator.Common;

namespace AssemblySuite.Elevator
{
    public class ElevatorArguments
    {
        public string TargetVersion { get; private set; }

        public bool IsUninstall { get; }

        public bool IsRepair { get; }

        public bool IsGlobal { get; }

        public bool IsSilent { get; }

        private readonly string[] cleanUpItems;

        /// <summary>
        /// Never returns null: when --CleanUpItems was not given, callers get an empty array.
        /// </summary>
        public string[] CleanUpItems => cleanUpItems ?? Array.Empty<string>();

        public ElevatorArguments(string[] args)
        {
            if (args?.Length > 0)
            {
                for (int i = 0; i < args.Length; i++)
                {
                    var arg = args[i];

                    // Flags match case-insensitively and take no value, so a flag is recognized
                    // even as the last argument, while a value option in that position is ignored.
                    if (arg.Equals("--Install", StringComparison.InvariantCultureIgnoreCase))
                        IsInstallation = true;
                    else if (arg.Equals("--Repair", StringComparison.InvariantCultureIgnoreCase))
                        IsRepair = true;
                    else if (arg.Equals("--Uninstall", StringComparison.InvariantCultureIgnoreCase))
                        IsUninstall = true;
                    else if (arg.Equals("--Global", StringComparison.InvariantCultureIgnoreCase))
                        IsGlobal = true;
                    else if (arg.Equals("--Silent", StringComparison.InvariantCultureIgnoreCase))
                        IsSilent = true;


                    else if (i + 1 < args.Length)
                    {
                        // Reached only when a further argument exists. An option that matches
                        // nothing, or whose value fails to parse, leaves i unchanged, so the next
                        // argument is examined as an option itself; for example, '--CallingPid
                        // abc' ignores abc unless abc is an option name.
                        string argValue = args[i + 1];

                        if (arg.Equals("--CallingPid", StringComparison.InvariantCultureIgnoreCase) && int.TryParse(argValue, out int pid))
                        {
                            CallingPid = pid;
                            i++;
                        }
                        else if (arg.Equals("--CallingProcessPath", StringComparison.InvariantCultureIgnoreCase))
                        {
                            CallingProcessPath = argValue;
                            i++;
                        }
                        else if (arg.Equals("--SetVersion", StringComparison.InvariantCultureIgnoreCase))
                        {
                            Version = argValue;
                            i++;
                        }
                        else if (arg.Equals("--CleanUpItems", StringComparison.InvariantCultureIgnoreCase))
                        {
                            // Surrounding quotes are trimmed and the rest is split on semicolons:
                            // "C:\a;C:\b" gives C:\a and C:\b, and an empty value gives one empty
                            // item.
                            cleanUpItems = argValue.Trim('\"').Split(';');
                            i++;
                        }
                        else if (arg.Equals("--Proxy", StringComparison.InvariantCultureIgnoreCase))
                        {
                            // A value that fails to deserialize leaves any earlier proxy settings
                            // in place but is still skipped; when several proxy options decode,
                            // the last one wins.
                            if (ProxySettingsSerialization.Deserialize(argValue, out var proxySettings))
                            {
                                ChangeProxy(proxySettings);
                            }

                            i++;
                        }
                        else if (arg.Equals("--ProxyEncrypted", StringComparison.InvariantCultureIgnoreCase))
                        {
                            if (ProxySettingsSerialization.DeserializeEncrypted(argValue, out var proxySettings))
                            {
                                ChangeProxy(proxySettings);
                            }

                            i++;
                        }
                        else if (arg.Equals("--TargetVersion", StringComparison.InvariantCultureIgnoreCase))
                        {
                            TargetVersion = argValue;
                            i++;
                        }
                        else if (arg.Equals("--OpenFile", StringComparison.OrdinalIgnoreCase))
                        {
                            OpenFilePath = argValue;
                            i++;
                        }
                        else if (arg.Equals("--Product", StringComparison.InvariantCultureIgnoreCase)
                            && Enum.TryParse<RalvoviaProduct>(argValue, ignoreCase: true, out var product))
                        {
                            // Unlike the other value options, i is not advanced here, so the
                            // product name is examined again on the next pass and ignored unless
                            // it matches an option.
                            ProductOverride = product;
                        }
                    }
                }
            }
        }

        public bool IsInstallation { get; }

        public int CallingPid { get; private set; }

        public string CallingProcessPath { get; }

        public string Version { get; }

        public string OpenFilePath { get; }

        /// <summary>
        /// Null means no usable --Product was given, and DetermineInstallParameters then falls back
        /// to the product in the installed settings file.
        /// </summary>
        public RalvoviaProduct? ProductOverride { get; private set; }

        public ProxySettings ProxySettings { get; private set; }

        /// <summary>
        /// Returns null when no server is set. With a user name, an explicit credential is built
        /// from the stored name, password and domain; without one, the current user's default
        /// credentials are used.
        /// </summary>
        public IWebProxy GetProxy()
        {
            IWebProxy proxy = null;
            if (!string.IsNullOrWhiteSpace(ProxySettings?.Server))
            {
                var webProxy = new WebProxy(ProxySettings.Server);
                if (!string.IsNullOrWhiteSpace(ProxySettings.UserName))
                {
                    webProxy.Credentials = new NetworkCredential(ProxySettings.UserName, ProxySettings.Password, ProxySettings.Domain);
                }
                else
                {
                    webProxy.UseDefaultCredentials = true;
                }

                proxy = webProxy;
            }

            return proxy;
        }

        /// <summary>
        /// Replaces the whole settings object; passing null makes GetProxy return null and ToString
        /// omit the proxy.
        /// </summary>
        public void ChangeProxy(ProxySettings proxySettings)
        {
            ProxySettings = proxySettings;
        }

        public void ChangeTargetVersion(string targetVersion)
        {
            TargetVersion = targetVersion;
        }

        public void ChangeCallingPid(int callingPid)
        {
            CallingPid = callingPid;
        }

        /// <summary>
        /// Options come out in a fixed order whatever the input order was, and among the flags only
        /// --Install and --Repair are written.
        /// </summary>
        public override string ToString()
        {
            var arguments = new List<string>();

            if (IsInstallation)
                arguments.Add("--Install");
            if (IsRepair)
                arguments.Add("--Repair");
            if (CallingPid > 0)
            {
                arguments.Add("--CallingPid");
                arguments.Add(CallingPid.ToString());
            }

            // Paths are wrapped in quotes so that spaces survive, while version strings are
            // written unquoted.
            if (!string.IsNullOrEmpty(CallingProcessPath))
            {
                arguments.Add("--CallingProcessPath");
                arguments.Add($"\"{CallingProcessPath}\"");
            }

            if (!string.IsNullOrEmpty(Version))
            {
                arguments.Add("--SetVersion");
                arguments.Add(Version);
            }

            if (CleanUpItems?.Length > 0)
            {
                arguments.Add("--CleanUpItems");
                // Joined with semicolons inside quotes, which is the form the constructor trims
                // and splits.
                arguments.Add("\"" + string.Join(";", CleanUpItems) + "\"");
            }

            // Proxy settings are always written as --ProxyEncrypted, even when they were read from
            // a plain --Proxy value.
            if (ProxySettings != null)
            {
                // Encrypted, so the user name and password aren't readable on the command line.
                var proxySettingsAsString = ProxySettingsSerialization.SerializeEncrypted(ProxySettings);

                arguments.Add("--ProxyEncrypted");
                arguments.Add(proxySettingsAsString);
            }

            if (!string.IsNullOrEmpty(TargetVersion))
            {
                arguments.Add("--TargetVersion");
                arguments.Add(TargetVersion);
            }

            if (!string.IsNullOrEmpty(OpenFilePath))
            {
                arguments.Add("--OpenFile");
                arguments.Add($"\"{OpenFilePath}\"");
            }

            if (ProductOverride != null)
            {
                arguments.Add("--Product");
                // Writes the enum name, which the constructor's case-insensitive Enum.TryParse
                // reads back.
                arguments.Add($"{ProductOverride}");
            }

            // Separated by single spaces; for example, install with pid 42 gives "--Install
            // --CallingPid 42".
            return string.Join(" ", arguments);
        }
    }
}
