/*
 * Acts as the launcher and installer shell behind the main desktop executable; it decides from the
 * command-line arguments whether to install, repair, uninstall, record settings, or start the
 * installed application. The constructor resolves the product, paths and persisted install
 * settings once, and OnInitialActivate then waits for any calling process before dispatching to
 * one branch. Installing hands the download and copy work to the version-control updater, whose
 * events drive a progress window. Starting picks the newest valid version directory, launches it,
 * and then deletes items left over from an earlier update. Most branches end the process through
 * Application shutdown or Environment.Exit with a distinct exit code.
 */
using AssemblySuite.Elevator.Common;
using AssemblySuite.Elevator.Installation;
using AssemblySuite.Elevator.Utilities;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Stylet;
using Taktiq.VersionControl.Api;

namespace AssemblySuite.Elevator.Shell
{
    /// <summary>
    /// Stylet screen whose own window only exists to run the chosen action; any visible UI comes
    /// from message boxes and the separate InstallationViewModel window.
    /// </summary>
    public class ShellViewModel : Screen
    {
        private readonly IWindowManager windowManager;
        private readonly StartAssemblySuiteSettingsPersistence startAssemblySuiteSettingsPersistence;
        private readonly RalvoviaProduct product;
        private readonly Logger logger;
        private readonly RegistryHelper registryHelper;
        private readonly InstallationPaths installationPaths;
        private readonly InstallAssemblySuiteSettings installSettings;
        private readonly string basePath;
        /// <summary>
        /// Not readonly because a repair replaces it with the version persisted by the installer;
        /// null means no explicit version was requested.
        /// </summary>
        private string targetVersion;

        public ShellViewModel(IWindowManager windowManager)
        {
            this.windowManager = windowManager;

            // Everything below depends on these install parameters, so they are resolved before
            // any other field is set.
            var installParams = DetermineInstallParameters.ForArguments(App.Arguments);

            product = installParams.Product;
            installSettings = installParams.InstallSettings;
            basePath = installParams.BasePath;
            installationPaths = installParams.InstallationPaths;
            startAssemblySuiteSettingsPersistence = new StartAssemblySuiteSettingsPersistence(product);
            // Precedence is the command-line target version first, then the installer's persisted
            // one, otherwise null; whitespace-only values count as absent at both levels.
            targetVersion = !string.IsNullOrWhiteSpace(App.Arguments.TargetVersion)
                ? App.Arguments.TargetVersion
                : !string.IsNullOrWhiteSpace(installSettings?.TargetVersion)
                    ? installSettings.TargetVersion
                    : null;

            DisplayName = $"{product} Elevator";
            // The logger is created only after basePath is known, because the log location is
            // derived from it.
            logger = Logger.ForElevator(basePath);
            registryHelper = new RegistryHelper(product, new RegisterFileAssociationHelper(product), logger);

            // Failing to set the taskbar app model id must not stop the elevator, so the error is
            // only logged.
            try
            {
                TaskbarShortcuts.SetAppModelId();
            }
            catch (Exception ex)
            {
                logger.Log("Error while setting AppModelId", ex);
            }
        }

        protected override void OnInitialActivate()
        {
            // Stays true unless the calling process outlives the 60-second limit below; it gates
            // every action in this method.
            var wait = true;
            var arguments = App.Arguments;
            if (arguments.CallingPid > 0)
            {
                // Polls every 500 ms until the process that launched this one has exited. If that
                // process is already gone, GetProcessById throws, the catch-all swallows it and
                // wait stays true, so the normal path continues.
                try
                {
                    var tokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(60));
                    var callingProcess = Process.GetProcessById(arguments.CallingPid);
                    while (!callingProcess.HasExited)
                    {
                        tokenSource.Token.ThrowIfCancellationRequested();
                        Thread.Sleep(500);
                    }
                }
                catch (OperationCanceledException)
                {
                    wait = false;
                }
                catch
                {
                    // ignore
                }
            }

            if (wait)
            {
                var isSetVersion = !string.IsNullOrWhiteSpace(arguments.Version);
                var hasCleanUpItems = arguments.CleanUpItems.Any();

                // A repair reuses the target version and proxy the installer persisted, overriding
                // whatever the arguments carried, so the repair reinstalls the same configuration.
                if (arguments.IsRepair)
                {
                    if (TryGetTargetVersionFromInstaller(out var persistedTargetVersion))
                    {
                        arguments.ChangeTargetVersion(persistedTargetVersion);
                        // The persisted value may be empty; normalising it to null keeps the same
                        // "no explicit version" meaning the constructor uses.
                        targetVersion = string.IsNullOrWhiteSpace(persistedTargetVersion) ? null : persistedTargetVersion;
                    }

                    if (TryGetPersistedProxyFromInstaller(out var persistedProxy))
                    {
                        arguments.ChangeProxy(persistedProxy);
                    }
                }

                // Dispatch order matters: install or repair wins over uninstall, which wins over
                // recording settings, and only when none apply is the application started, with or
                // without a file.
                if (arguments.IsInstallation || arguments.IsRepair)
                {
                    logger.Log("Start installation");
                    InstallAssemblySuite(arguments);
                    return;
                }

                if (arguments.IsUninstall)
                {
                    UninstallAssemblySuite();
                    return;
                }

                // Setting a version and setting clean-up items can both happen in one run; neither
                // starts the application.
                if (isSetVersion || hasCleanUpItems)
                {
                    if (isSetVersion)
                    {
                        logger.Log($"Set version '{arguments.Version}' to settings");
                        SetVersion(arguments.Version);
                    }

                    if (hasCleanUpItems)
                    {
                        logger.Log("Set cleanUpItems to settings");
                        SetCleanUpItems(arguments.CleanUpItems);
                    }
                }
                else if (string.IsNullOrEmpty(arguments.OpenFilePath))
                {
                    logger.Log("Start application");
                    StartAssemblySuite(arguments);
                }
                else
                {
                    logger.Log("Start application with file");
                    StartAssemblySuiteWithFile(arguments);
                }
            }
            else
            {
                logger.Log("Calling process still running. Abort running another instance.");
                windowManager.ShowMessageBox("The calling process is still running. Cannot start another instance.", product.ToString(), MessageBoxButton.OK, MessageBoxImage.Exclamation);
                // Exit code 2 signals that the calling process was still running.
                Application.Current?.Shutdown(2);
            }
        }

        /// <summary>
        /// Closes the shell window as soon as its view is loaded; the work is triggered from
        /// activation and any lasting UI lives in separate windows.
        /// </summary>
        protected override void OnViewLoaded()
        {
            RequestClose();
        }

        /// <summary>
        /// A version directory counts as a usable installation only if it contains the main
        /// executable.
        /// </summary>
        private static bool IsInstallationValid(string assemblySuiteDirectory)
        {
            return new FileInfo(Path.Combine(assemblySuiteDirectory, "AssemblySuite.exe")).Exists;
        }

        /// <summary>
        /// Returns the user message alone when there is no exception text, otherwise appends it
        /// under a "Technical Details" heading after a blank line, e.g. "Download failed" plus
        /// "timeout" gives three parts separated by line breaks.
        /// </summary>
        private static string BuildUserErrorMessage(string userMessage, string exceptionMessage)
        {
            if (string.IsNullOrWhiteSpace(exceptionMessage))
            {
                return userMessage;
            }

            return $"{userMessage}{Environment.NewLine}{Environment.NewLine}Technical Details:{Environment.NewLine}{exceptionMessage}";
        }

        /// <summary>
        /// Builds the argument string for the launched application: the current process id and
        /// executable path, the proxy arguments and the open-file argument when non-empty, and
        /// always the product last, each separated by a single space.
        /// </summary>
        private static string BuildAppArguments(ElevatorArguments arguments, RalvoviaProduct product)
        {
            var currentProcess = Process.GetCurrentProcess();
            var appArgsBuilder = new StringBuilder();
            // Passing this process's id lets a relaunched elevator wait for this one to exit, as
            // OnInitialActivate does with CallingPid.
            appArgsBuilder.Append(Elevator.Common.Arguments.CallingPid(currentProcess.Id));
            if (currentProcess.MainModule != null)
            {
                appArgsBuilder.Append(" ");
                appArgsBuilder.Append(Elevator.Common.Arguments.CallingProcessPath(currentProcess.MainModule.FileName));
            }

            var proxyArgument = Elevator.Common.Arguments.ToAssemblySuiteProxyArguments(arguments.ProxySettings);
            if (!string.IsNullOrEmpty(proxyArgument))
            {
                appArgsBuilder.Append(" ");
                appArgsBuilder.Append(proxyArgument);
            }

            var openFileArgs = Elevator.Common.Arguments.OpenFilePath(arguments.OpenFilePath);
            if (!string.IsNullOrEmpty(openFileArgs))
            {
                appArgsBuilder.Append(" ");
                appArgsBuilder.Append(openFileArgs);
            }

            appArgsBuilder.Append($" --Product {product}");

            return appArgsBuilder.ToString();
        }

        /// <summary>
        /// Collects every running main-application, installer and elevator process except this one;
        /// other elevator instances count as blocking too.
        /// </summary>
        private Process[] GetInstallBlockingProcesses()
        {
            var currentProcess = Process.GetCurrentProcess();
            return Process.GetProcessesByName("AssemblySuite")
                .Concat(Process.GetProcessesByName("AssemblySuiteInstaller"))
                .Concat(Process.GetProcessesByName("Elevator"))
                .Where(p => p.Id != currentProcess.Id)
                .ToArray();
        }

        /// <summary>
        /// Removes an installation: after checking for blocking processes it asks the user which
        /// mode to use, builds a list of directories and shortcuts, deletes them one by one while
        /// updating progress from 10 to 90, removes the registry entry, and schedules removal of
        /// the install directory itself after this process exits.
        /// </summary>
        private void UninstallAssemblySuite()
        {
            // Exit code used whenever any step of the uninstallation failed.
            const int errorDuringUninstallation = 6;
            var allRemovedSuccessfully = true;

            var message = $"{product} cannot be uninstalled, because there are other running TAKTIQ applications.";
            // Returns right away when other instances are still running; HandleBlockingProcesses
            // has already shown the message and requested shutdown with code 3.
            if (HandleBlockingProcesses(message)) return;

            var installationViewModel = new InstallationViewModel(product, targetVersion) { ProgressText = "Determining files to delete..." };
            var isGlobal = App.Arguments.IsGlobal;
            var silent = App.Arguments.IsSilent;

            if (!silent)
            {
                windowManager.ShowWindow(installationViewModel);
            }

            // Silent runs behave like choosing "Remove All" (No); "Keep Settings and License"
            // (Yes) only skips the roaming data directories.
            var dialogResult = silent
                ? MessageBoxResult.No
                : windowManager.ShowMessageBox(
                    $"You are about to uninstall {product}.{Environment.NewLine}Please choose an option",
                    $"Uninstall {product}",
                    MessageBoxButton.YesNoCancel,
                    MessageBoxImage.Question,
                    MessageBoxResult.None,
                    MessageBoxResult.Cancel,
                    new Dictionary<MessageBoxResult, string>
                    {
                        [MessageBoxResult.Cancel] = "Cancel",
                        [MessageBoxResult.Yes] = "Keep Settings and License",
                        [MessageBoxResult.No] = "Remove All"
                    });

            // Shutdown alone would let this method keep running, so Environment.Exit stops the
            // process before anything is deleted.
            if (dialogResult == MessageBoxResult.Cancel)
            {
                Application.Current?.Shutdown();
                Environment.Exit(0);
            }

            var fileSystemEntries = new List<string>();
            var removeAll = dialogResult == MessageBoxResult.No;
            // Computed outside the try block because the per-user branch and the final deferred
            // deletion both need it.
            var installDir = installationPaths.GetInstallationDirectoryForCurrentUser();

            try
            {
                if (isGlobal)
                {
                    if (removeAll)
                    {
                        fileSystemEntries.AddRange(installationPaths.GetRoamingDirectoryForAllUsers().Select(dir => dir.FullName));
                    }

                    fileSystemEntries.AddRange(installationPaths.GetInstallationDirectoryForAllUsers().Select(dir => dir.FullName));
                    fileSystemEntries.Add(installationPaths.GetDesktopShortcutForAllUsers());
                    fileSystemEntries.Add(installationPaths.GetStartMenuShortCutForAllUsers());
                    fileSystemEntries.Add(installationPaths.GetStartMenuRepairShortCutForAllUsers());
                }
                else
                {
                    if (removeAll)
                    {
                        fileSystemEntries.Add(installationPaths.GetRoamingDirectoryForCurrentUser());
                    }

                    // For the current user only the subdirectories of the install directory are
                    // listed; the directory itself is removed later by the deferred PowerShell
                    // command.
                    if (Directory.Exists(installDir))
                    {
                        fileSystemEntries.AddRange(Directory.GetDirectories(installDir));
                    }

                    fileSystemEntries.Add(installationPaths.GetDesktopShortcutForCurrentUser());
                    fileSystemEntries.Add(installationPaths.GetStartMenuShortCutForCurrentUser());
                    fileSystemEntries.Add(installationPaths.GetStartMenuRepairShortCutForCurrentUser());
                }
            }
            catch (Exception ex)
            {
                allRemovedSuccessfully = false;
                logger.Log("Error while determining files to uninstall", ex);
                if (!silent)
                {
                    // A failure here sets allRemovedSuccessfully, which skips the whole deletion
                    // loop below and leads to exit code 6.
                    HandleUninstallException("There was an error while determining files to remove");
                }
            }

            installationViewModel.ProgressValue = 10;
            installationViewModel.ProgressText = "Removing Files...";

            if (allRemovedSuccessfully)
            {
                var handledEntries = 0;
                foreach (var path in fileSystemEntries)
                {
                    try
                    {
                        // Each entry may be a directory (deleted recursively), a file, or a path
                        // that no longer exists, which is only logged and does not count as a
                        // failure.
                        if (Directory.Exists(path))
                        {
                            Directory.Delete(path, true);
                        }
                        else if (File.Exists(path))
                        {
                            File.Delete(path);
                        }
                        else
                        {
                            logger.Log("Could not delete " + path);
                        }
                    }
                    catch (Exception ex)
                    {
                        // One failed entry does not stop the loop; the remaining entries are still
                        // attempted, but the registry entry is then kept and the exit code is 6.
                        allRemovedSuccessfully = false;
                        logger.Log("Could not delete file or directory during uninstallation: " + path, ex);
                        if (!silent)
                        {
                            HandleUninstallException("There was an error when removing files");
                        }
                    }

                    // Spreads progress over 10 to 90 by entries handled, e.g. with 4 entries the
                    // first one gives 10 + 80 * 1 / 4 = 30 and the last gives 90. The
                    // pre-increment makes the count include the current entry.
                    installationViewModel.ProgressValue = (int)(10 + 80d * ++handledEntries / fileSystemEntries.Count);
                }
            }
            installationViewModel.ProgressValue = 90;

            if (allRemovedSuccessfully)
            {
                installationViewModel.ProgressText = "Finalizing Uninstallation...";
                registryHelper.RemoveRegistryEntry(isGlobal);
                installationViewModel.ProgressValue = 100;
                // The two-second pause keeps the 100 % state visible before the process exits.
                Thread.Sleep(TimeSpan.FromSeconds(2));

                // Global installs delete the program-files directory, per-user installs the
                // per-user install directory whose subdirectories were already removed.
                var pathToDelete = isGlobal ? installationPaths.GetProgramFilesDirectory() : installDir;
                try
                {
                    // The elevator cannot delete the directory it may be running from, so a hidden
                    // PowerShell waits 5 seconds for this process to end and then removes the
                    // path. Single quotes in the path are doubled because the path is embedded in
                    // a single-quoted PowerShell string.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = "powershell",
                        Arguments = $"-command \"Write-Host 'Waiting for the Uninstallation of TAKTIQ to complete. Please do not close this window !' ;" +
                                    $"Start-Sleep -Seconds {TimeSpan.FromSeconds(5).TotalSeconds}; " +
                                    $"Remove-Item -Recurse -Force '{pathToDelete?.Replace("'", "''")}'\"",
                        UseShellExecute = false,
                        CreateNoWindow = true
                    });
                }
                catch (Exception)
                {
                    //ignore
                }
            }

            // Exit code 0 on success, 6 if any listing or deletion step failed.
            Environment.Exit(allRemovedSuccessfully ? 0 : errorDuringUninstallation);
        }

        /// <summary>
        /// Shows the error and requests shutdown with code 6; Application.Current is used without a
        /// null check here, unlike the other call sites.
        /// </summary>
        private void HandleUninstallException(string message)
        {
            windowManager.ShowMessageBox(message, $"Error while uninstalling {product}", MessageBoxButton.OK, MessageBoxImage.Error);
            Application.Current.Shutdown(6);
        }

        /// <summary>
        /// Returns true whenever installer settings exist, even if every proxy field in them is
        /// empty; the caller then applies those values as they are.
        /// </summary>
        private bool TryGetPersistedProxyFromInstaller(out ProxySettings proxySettings)
        {
            proxySettings = null;
            var hasProxyFromInstaller = false;

            if (installSettings != null)
            {
                proxySettings = new ProxySettings
                {
                    Server = installSettings.WebProxyServer,
                    Domain = installSettings.WebProxyDomain,
                    Password = installSettings.WebProxyPassword,
                    UserName = installSettings.WebProxyUsername
                };

                hasProxyFromInstaller = true;
            }

            return hasProxyFromInstaller;
        }

        /// <summary>
        /// Returns true whenever installer settings exist, even if their TargetVersion is null or
        /// blank; OnInitialActivate normalises such values to null.
        /// </summary>
        private bool TryGetTargetVersionFromInstaller(out string targetVersion)
        {
            targetVersion = null;

            if (installSettings != null)
            {
                targetVersion = installSettings.TargetVersion;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Looks for a proxy in the "asc" file under the roaming application data folder for this
        /// product, extracting the text between the opening and closing tag of one fixed element
        /// and deserialising it. A missing file, no match or any read error gives false.
        /// </summary>
        private bool TryGetPersistedProxyFromCustomizing(out ProxySettings proxySettings)
        {
            proxySettings = null;
            var hasProxyFromCustomizing = false;
            var ascFile = new FileInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TAKTIQ", product.ToString(), "asc"));
            if (ascFile.Exists)
            {
                try
                {
                    var ascContent = File.ReadAllText(ascFile.FullName);
                    // The group is greedy and the pattern has no Singleline option, so only
                    // content on a single line between the first opening and the last closing tag
                    // on that line is captured.
                    var match = new Regex("<_x0030_a3d292d-a9b8-459c-8e97-1f4e2101ce21>(.*)<\\/_x0030_a3d292d-a9b8-459c-8e97-1f4e2101ce21>").Match(ascContent);
                    if (match.Success)
                    {
                        ProxySettingsSerialization.Deserialize(match.Groups[1].Value, out proxySettings);
                        hasProxyFromCustomizing = true;
                    }
                }
                catch (Exception)
                {
                    logger.Log("Error while getting Proxy from Customizing");
                }
            }

            return hasProxyFromCustomizing;
        }

        /// <summary>
        /// Load, change and save in one step; LoadOrDefault means a missing settings file starts
        /// from defaults rather than failing.
        /// </summary>
        private void SetCleanUpItems(IEnumerable<string> cleanUpItems)
        {
            var settings = startAssemblySuiteSettingsPersistence.LoadOrDefault();
            settings.SetCleanUpItems(cleanUpItems);
            startAssemblySuiteSettingsPersistence.Save(settings);
        }

        private void SetVersion(string version)
        {
            var settings = startAssemblySuiteSettingsPersistence.LoadOrDefault();
            settings.SetVersion(version);
            startAssemblySuiteSettingsPersistence.Save(settings);
        }

        /// <summary>
        /// Finds the version directory to run and launches it, or falls back to a fresh
        /// installation when no valid directory exists. Shutdown is requested only on the launch
        /// path; the install path keeps the process alive for the updater.
        /// </summary>
        private void StartAssemblySuite(ElevatorArguments arguments)
        {
            string appExePath = null;

            var persistedVersion = startAssemblySuiteSettingsPersistence.Load()?.Version;
            if (persistedVersion != null)
            {
                // The "found version" entry is skipped when the caller was another elevator, so a
                // relaunch chain logs it only once.
                if (App.Arguments.CallingProcessPath == null || !App.Arguments.CallingProcessPath.EndsWith("Elevator.exe", StringComparison.InvariantCultureIgnoreCase))
                {
                    logger.Log($"Found {product} Version: {persistedVersion} in persisted Start Settings");
                }
            }

            // When Load returns no version, the default settings' version is used for matching
            // instead.
            var assemblySuiteVersion = persistedVersion ?? startAssemblySuiteSettingsPersistence.LoadOrDefault().Version;

            var appDirectories = GetAppDirectories(new DirectoryInfo(basePath));
            // Matching is by name suffix against the newest-first list, so the first directory
            // ending with the version string wins.
            var assemblySuiteDirectory = appDirectories.FirstOrDefault(dir => dir.Name.EndsWith(assemblySuiteVersion));

            if (string.IsNullOrEmpty(assemblySuiteDirectory?.FullName) ||
                !IsInstallationValid(assemblySuiteDirectory.FullName))
            {
                // Falls back to the newest version directory when the persisted version is not
                // present or has no main executable.
                assemblySuiteDirectory = appDirectories.FirstOrDefault();
            }

            if (string.IsNullOrEmpty(assemblySuiteDirectory?.FullName) ||
                !IsInstallationValid(assemblySuiteDirectory.FullName))
            {
                logger.Log($"{product} not found. Will download and install latest {product} Software (release) with proxy settings from initial installation");

                // For the reinstall, the installer's proxy takes precedence; the proxy from the
                // "asc" file is only tried when no installer settings exist.
                if (TryGetPersistedProxyFromInstaller(out var persistedProxyFromInstaller))
                {
                    arguments.ChangeProxy(persistedProxyFromInstaller);
                }
                else if (TryGetPersistedProxyFromCustomizing(out var persistedProxyFromCustomizing))
                {
                    arguments.ChangeProxy(persistedProxyFromCustomizing);
                }

                InstallAssemblySuite(arguments);
            }
            else
            {
                var pathToElevatorExe = Path.Combine(assemblySuiteDirectory.FullName, "Elevator.exe");

                // Prefers the elevator shipped in the chosen version directory, so that version's
                // own launcher logic runs. If it is missing, or is this very executable, the main
                // executable is started directly so the elevator never starts itself again.
                appExePath =
                    !File.Exists(pathToElevatorExe) ||
                    pathToElevatorExe.Equals(Assembly.GetExecutingAssembly().Location, StringComparison.InvariantCultureIgnoreCase)
                        ? Path.Combine(assemblySuiteDirectory.FullName, "AssemblySuite.exe")
                        : pathToElevatorExe;
            }

            // appExePath stays null on the install path, so this block only runs after a
            // launchable directory was found.
            if (!string.IsNullOrEmpty(appExePath) && !string.IsNullOrEmpty(assemblySuiteDirectory.FullName))
            {
                var appArgs = BuildAppArguments(arguments, product);

                logger.Log($"Calling '{appExePath}' with arguments '{appArgs}'");
                var process = Process.Start(new ProcessStartInfo
                {
                    FileName = appExePath,
                    Arguments = appArgs,
                    WorkingDirectory = assemblySuiteDirectory.FullName,
                    UseShellExecute = true
                });

                // Leftovers are cleaned only when the main application was started directly; when
                // another elevator was started, that instance does the cleanup.
                if (appExePath.EndsWith("AssemblySuite.exe", StringComparison.InvariantCultureIgnoreCase))
                {
                    // The new process is excluded from the running-process check; 0 is passed when
                    // Process.Start returned no process.
                    CleanUpPreviousUpdate(process?.Id ?? 0);
                }

                Application.Current?.Shutdown();
            }
        }

        /// <summary>
        /// Asks an existing instance over a named pipe whether it should open the file. null means
        /// the user cancelled, true means an existing instance took it, and false starts a new
        /// instance.
        /// </summary>
        private void StartAssemblySuiteWithFile(ElevatorArguments arguments)
        {
            try
            {
                var namedPipeClient = new NamedPipeClient(logger);
                var shouldLoadInExistingInstance = namedPipeClient.QueryAppInstanceToLoadProject(arguments.OpenFilePath);
                if (!shouldLoadInExistingInstance.HasValue)
                {
                    logger.Log("User cancelled open file");
                    Application.Current?.Shutdown();
                }
                else if (shouldLoadInExistingInstance.Value)
                {
                    logger.Log("User decided to load in existing Instance");
                    Application.Current?.Shutdown();
                }
                else
                {
                    logger.Log("Start new instance");
                    StartAssemblySuite(arguments);
                }
            }
            catch (Exception ex)
            {
                logger.Log("Error: " + ex.Message);
                // Exit code 4 marks a failure while handing the file over.
                Application.Current?.Shutdown(4);
            }
        }

        /// <summary>
        /// Returns the top-level subdirectories whose names match the installation-directory
        /// pattern, newest version first. A "release-" prefix is stripped before parsing, e.g.
        /// "release-2.10.0" sorts above "2.9.1", and names that do not parse as a version sort last
        /// as 0.0.
        /// </summary>
        private List<DirectoryInfo> GetAppDirectories(DirectoryInfo baseDirectory)
        {
            return baseDirectory.GetDirectories("*", SearchOption.TopDirectoryOnly)
                .Where(appDir => Constants.InstallationDirRegex.IsMatch(appDir.Name))
                .OrderByDescending(dir => Version.TryParse(dir.Name.StartsWith("release-") ? dir.Name.Substring("release-".Length) : dir.Name, out var version) ? version : new Version())
                .ToList();
        }

        /// <summary>
        /// Deletes the clean-up items recorded in settings after an update, but only when no other
        /// main-application or elevator process is running, and stores back whatever could not be
        /// deleted so a later start can try again.
        /// </summary>
        private void CleanUpPreviousUpdate(int startedApplicationProcessId)
        {
            var settings = startAssemblySuiteSettingsPersistence.LoadOrDefault();
            var items = settings.CleanUpItems;
            // Both filters are lazy, so existence is checked when the arrays are built further
            // down, not here.
            var directories = items.Where(Directory.Exists);
            var files = items.Where(File.Exists);

            var currentProcessId = Process.GetCurrentProcess().Id;
            var currentProcessName = Process.GetCurrentProcess().ProcessName;
            // The current process name is used instead of a fixed name, so other instances of this
            // same executable are found under whatever name it runs as.
            var assemblySuiteProcesses = Process.GetProcessesByName("AssemblySuite")
                .Concat(Process.GetProcessesByName(currentProcessName))
                .Where(p => p.Id != currentProcessId && p.Id != startedApplicationProcessId).ToArray();

            // after deploying the updated version it is needed to wait until the last process that uses the installed files terminates.
            // the last process is most likely the Elevator --> cannot be checked, because we are in the Elevator process --> we need to stop here in code
            if (assemblySuiteProcesses.Length == 0)
            {
                // Deletion happens inside the filter; each item is kept only if it still exists
                // afterwards, so failed deletions remain in the list.
                var remainingDirectories = directories.Where(d =>
                {
                    try
                    {
                        Directory.Delete(d, true);
                    }
                    catch
                    {
                        logger.Log("Could not delete directory from CleanUpItems: " + d);
                    }

                    return Directory.Exists(d);
                });
                var remainingFiles = files.Where(f =>
                {
                    try
                    {
                        File.Delete(f);
                    }
                    catch
                    {
                        logger.Log("Could not delete file from CleanUpItems: " + f);
                    }

                    return File.Exists(f);
                });
                // ToArray forces both lazy queries, running the directory deletions first and then
                // the file deletions.
                var undeletedCleanUpItems = remainingDirectories.Concat(remainingFiles).ToArray();
                foreach (var item in undeletedCleanUpItems)
                {
                    logger.Log("Could not delete " + item);
                }
                // Saving the remaining items replaces the stored list, so deleted items are not
                // attempted again.
                settings.SetCleanUpItems(undeletedCleanUpItems);
                startAssemblySuiteSettingsPersistence.Save(settings);
            }
            else
            {
                logger.Log("Will not cleanup, because Elevator and/or TAKTIQ Processes are still running");
            }
        }

        /// <summary>
        /// Checks for blocking processes and administrator rights, wipes the old version
        /// directories, then configures the updater to download into a fresh "empty" working
        /// directory, install, and start the main executable with the built arguments. Its events
        /// move a progress window through fixed ranges.
        /// </summary>
        private void InstallAssemblySuite(ElevatorArguments arguments)
        {
            var message = $"{product} cannot be downloaded and installed, because there are other running TAKTIQ applications.";
            if (HandleBlockingProcesses(message)) return;

            // Global installs need administrator rights: silent runs exit with code 5, interactive
            // runs ask to elevate when the user can, otherwise exit with code 5.
            if (arguments.IsGlobal && !UacHelper.IsRunAsAdministrator())
            {
                if (arguments.IsSilent)
                {
                    logger.Log("Silent global installation cannot proceed without Administrator privileges");
                    Application.Current?.Shutdown(5);
                    return;
                }

                if (UacHelper.CanUserElevate())
                {
                    if (windowManager.ShowMessageBox("Elevation needed to proceed with global installation.", product.ToString(), MessageBoxButton.OKCancel, MessageBoxImage.Exclamation) == MessageBoxResult.OK)
                    {
                        // Relaunches elevated with the current arguments when the user confirms.
                        UacHelper.ElevateAndRestart(arguments.ToString());
                    }
                    else
                    {
                        logger.Log("Global installation cannot proceed without Administrator privileges, user denied elevation");
                        Application.Current?.Shutdown(5);
                        return;
                    }
                }
                else
                {
                    logger.Log("Global installation cannot proceed without Administrator privileges");
                    Application.Current?.Shutdown(5);
                    return;
                }
            }

            var proxy = arguments.GetProxy();
            if (proxy != null)
            {
                logger.Log("Passed web proxy");
            }
            var currentBaseDirectory = new DirectoryInfo(basePath);

            // All existing version directories and legacy files in the base path are removed
            // before the new version is installed.
            CleanUpBaseDirectory(currentBaseDirectory);

            // The working directory is deleted and recreated so each install starts from an empty
            // folder; it is deleted again once installation finishes.
            var workingDirectory = Path.Combine(basePath, "empty");
            var emptyDirectory = new DirectoryInfo(workingDirectory);
            if (emptyDirectory.Exists)
            {
                emptyDirectory.Delete(true);
            }

            emptyDirectory.Create();
            logger.Log("Created empty working directory");

            var installationViewModel = new InstallationViewModel(product, targetVersion);
            var appArgs = BuildAppArguments(arguments, product);
            // The updater gets the working directory, target version and proxy, determines the
            // installed version from the main executable, and runs that executable with appArgs
            // afterwards.
            var taktiqUpdater = TaktiqVersionControlUpdater
                .Configure(emptyDirectory, null, targetVersion)
                .Proxy(proxy)
                .DetermineVersionWith("AssemblySuite.exe")
                .RunAppAfterInstallation("AssemblySuite.exe")
                .Arguments(appArgs);

            // Separate tokens stop the two simulated progress loops, preparing (up to 10) and
            // installing (up to 95), when the real completion events arrive.
            var preparationTokenSource = new CancellationTokenSource();
            var installationTokenSource = new CancellationTokenSource();

            taktiqUpdater.OnPreparing += () =>
            {
                logger.Log("Preparing installation");
                installationViewModel.ProgressText = "Preparing Installation ...";
                // Moves progress up by 1 every 250 ms until it reaches 10 or preparation ends, so
                // the bar moves while no real progress is reported.
                Task.Run(async () =>
                {
                    while (!preparationTokenSource.Token.IsCancellationRequested && installationViewModel.ProgressValue != 10)
                    {
                        installationViewModel.ProgressValue += 1;
                        await Task.Delay(TimeSpan.FromMilliseconds(250), preparationTokenSource.Token);
                    }
                }, preparationTokenSource.Token);
                return Task.CompletedTask;
            };
            taktiqUpdater.OnPrepared += args =>
            {
                // Cancelling the loop first and then setting 10 leaves a fixed value even if the
                // loop was interrupted early.
                preparationTokenSource.Cancel();
                installationViewModel.ProgressValue = 10;
                if (!args.IsSuccessful)
                {
                    logger.Log("There Was an Error While Preparing the Installation");
                    windowManager.ShowMessageBox(BuildUserErrorMessage("There Was an Error While Preparing the Installation", args.Exception?.Message), product.ToString(), MessageBoxButton.OK, MessageBoxImage.Exclamation);

                    if (args.Exception != null)
                    {
                        logger.Log(args.Exception.ToString());
                    }
                    // Exit code 1 is used for any updater stage that fails.
                    Application.Current?.Shutdown(1);
                }

                installationViewModel.ProgressText = "Preparation Done";
                return Task.CompletedTask;
            };
            taktiqUpdater.OnDownloading += () =>
            {
                logger.Log("Downloading files");
                installationViewModel.ProgressText = "Waiting for Download ...";
                return Task.CompletedTask;
            };
            taktiqUpdater.OnDownloadProgressChanged += args =>
            {
                installationViewModel.ProgressText = "Downloading Files ...";
                // Maps download percentage onto 10 to 60, e.g. 50 % gives Math.Ceiling(25) + 10 =
                // 35 and 100 % gives 60.
                installationViewModel.ProgressValue = (int)Math.Ceiling(args.ProgressPercentage * 50d / 100) + 10;
                return Task.CompletedTask;
            };
            taktiqUpdater.OnDownloaded += args =>
            {
                installationViewModel.ProgressValue = 60;
                if (!args.IsSuccessful)
                {
                    logger.Log("TAKTIQ Could Not Be Downloaded Properly");
                    windowManager.ShowMessageBox(BuildUserErrorMessage("TAKTIQ Could Not Be Downloaded Properly", args.Exception?.Message), product.ToString(), MessageBoxButton.OK, MessageBoxImage.Exclamation);

                    if (args.Exception != null)
                    {
                        logger.Log(args.Exception.ToString());
                    }
                    Application.Current?.Shutdown(1);
                    installationViewModel.ProgressText = "Error While Downloading";
                }
                else
                {
                    installationViewModel.ProgressText = "Download Done";
                }
                return Task.CompletedTask;
            };
            taktiqUpdater.OnInstalling += () =>
            {
                logger.Log("Copying files");
                installationViewModel.ProgressText = "Copying Files ...";
                // Moves progress up by 1 every 200 ms until it reaches 95 or installation ends.
                Task.Run(async () =>
                {
                    while (!installationTokenSource.Token.IsCancellationRequested && installationViewModel.ProgressValue != 95)
                    {
                        installationViewModel.ProgressValue += 1;
                        await Task.Delay(TimeSpan.FromMilliseconds(200), installationTokenSource.Token);
                    }
                }, installationTokenSource.Token);
                return Task.CompletedTask;
            };
            taktiqUpdater.OnInstalled += args =>
            {
                installationTokenSource.Cancel();
                installationViewModel.ProgressValue = 95;
                installationViewModel.ProgressText = "Finalize Installation ...";
                if (!args.IsSuccessful)
                {
                    logger.Log("There Was Error While Installing the Downloaded TAKTIQ Software");
                    windowManager.ShowMessageBox(BuildUserErrorMessage("There Was Error While Installing the Downloaded TAKTIQ Software", args.Exception?.Message), product.ToString(), MessageBoxButton.OK, MessageBoxImage.Exclamation);

                    if (args.Exception != null)
                    {
                        logger.Log(args.Exception.ToString());
                    }
                    Application.Current?.Shutdown(1);
                }
                else
                {
                    // Records the version the updater actually installed, so later starts look for
                    // that directory.
                    SetVersion(args.InstalledVersion);
                }

                installationViewModel.ProgressValue = 100;

                // Failing to remove the working directory is only logged; the installation still
                // counts as done.
                if (Directory.Exists(workingDirectory))
                {
                    try
                    {
                        Directory.Delete(workingDirectory, true);
                    }
                    catch (Exception ex)
                    {
                        logger.Log($"Could not delete workingDirectory \"{workingDirectory}\"", ex);
                    }
                }
                return Task.CompletedTask;
            };
            // Waits 10 seconds after the application starts before closing the progress window and
            // shutting down with the default exit code.
            taktiqUpdater.OnAppStarted += async args =>
            {
                await Task.Delay(TimeSpan.FromSeconds(10));
                installationViewModel.RequestClose();
                logger.Log("Closing wizard");
                Application.Current?.Shutdown();
            };

            windowManager.ShowWindow(installationViewModel);

            // The task is not awaited, so this method returns and the updater events drive the
            // rest of the flow.
            taktiqUpdater.UpdateAsync();
        }

        /// <summary>
        /// Returns true when other instances are still running after waiting, having shown the list
        /// of applications and requested shutdown with code 3; callers must stop when it returns
        /// true.
        /// </summary>
        private bool HandleBlockingProcesses(string errorMessage)
        {
            var blockingProcesses = Array.Empty<Process>();
            // WaitFor re-runs the lookup with the given one-minute and six-second spans until no
            // blocking process remains; blockingProcesses keeps the result of the last attempt.
            TaktiqVersionControlApi.WaitFor(() =>
            {
                blockingProcesses = GetInstallBlockingProcesses();
                return blockingProcesses.Length == 0;
            }, TimeSpan.FromMinutes(1), TimeSpan.FromSeconds(6)).GetAwaiter().GetResult();

            // Gives lingering processes one more 10-second grace period and checks once again.
            if (blockingProcesses.Any())
            {
                Thread.Sleep(TimeSpan.FromSeconds(10));
                blockingProcesses = GetInstallBlockingProcesses();
            }

            if (blockingProcesses.Any())
            {
                // Each process is listed by its window title when it has one, otherwise by its
                // process name, with duplicates removed.
                var appNames = blockingProcesses.Select(bp => string.IsNullOrWhiteSpace(bp.MainWindowTitle) ? bp.ProcessName : bp.MainWindowTitle).Distinct();
                var messageLines = new[] { errorMessage, string.Empty, "Please close the following applications and retry.", string.Empty }.Concat(appNames);
                windowManager.ShowMessageBox(string.Join(Environment.NewLine, messageLines), product.ToString(), MessageBoxButton.OK, MessageBoxImage.Exclamation);
                Application.Current?.Shutdown(3);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Prepares the base path for a fresh install by removing every version directory, the
        /// listed legacy subdirectories and legacy top-level files. Each failed deletion is logged
        /// and skipped.
        /// </summary>
        private void CleanUpBaseDirectory(DirectoryInfo baseDirectory)
        {
            foreach (var appDir in GetAppDirectories(baseDirectory))
            {
                logger.Log("Remove old app directory: " + appDir.FullName);
                try
                {
                    appDir.Delete(true);
                }
                catch (Exception)
                {
                    logger.Log("Could not remove old app directory: " + appDir.FullName);
                }
            }


            // Only exact names are removed, e.g. "de" or "x64" match but "x64old" does not.
            foreach (var dir in baseDirectory.GetDirectories("*", SearchOption.TopDirectoryOnly).Where(d => Regex.IsMatch(d.Name, "^(de|fr|hu|zh|it|Libs|x64|x86)$")))
            {
                try
                {
                    dir.Delete(true);
                }
                catch (Exception)
                {
                    // ignore
                    logger.Log("Could not remove legacy directory: " + dir.FullName);
                }
            }

            // Removes client.wyc, update.exe and files ending in json, pdb or md, e.g.
            // "readme.md". The two settings JSON files are excluded so persisted start and install
            // settings survive.
            foreach (var file in baseDirectory.GetFiles("*", SearchOption.TopDirectoryOnly).Where(f =>
                Regex.IsMatch(f.Name, "^(client.wyc|update.exe|[\\w|\\.]+.(json|pdb|md))$") &&
                !f.Name.Equals("startAssemblySuiteSettings.json", StringComparison.InvariantCultureIgnoreCase) &&
                !f.Name.Equals("installAssemblySuiteSettings.json", StringComparison.InvariantCultureIgnoreCase)))
            {
                try
                {
                    file.Delete();
                }
                catch (Exception)
                {
                    // ignore
                    logger.Log("Could not remove legacy file: " + file.FullName);
                }
            }
        }
    }
}
