// Stand-in for the updater of Taktiq.VersionControl.Api, written from ShellViewModel's calls. The
// update server can't be had: the releases come from a folder on this machine, one subfolder a
// version ("2.4.1", "release-2.4.1"), named by the second Configure parameter or, when that is
// null, by the environment variable TAKTIQ_RELEASES_DIR.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace Taktiq.VersionControl.Api
{
    public class UpdateEventArgs
    {
        public UpdateEventArgs(bool isSuccessful, Exception exception, string installedVersion)
        {
            IsSuccessful = isSuccessful;
            Exception = exception;
            InstalledVersion = installedVersion;
        }

        public bool IsSuccessful { get; }

        /// <summary>
        /// What made the stage fail; null when it succeeded.
        /// </summary>
        public Exception Exception { get; }

        /// <summary>
        /// Set once the install stage has determined it.
        /// </summary>
        public string InstalledVersion { get; }
    }

    public class DownloadProgressEventArgs
    {
        public DownloadProgressEventArgs(int progressPercentage)
        {
            ProgressPercentage = progressPercentage;
        }

        public int ProgressPercentage { get; }
    }

    public class TaktiqVersionControlUpdater
    {
        public const string ReleasesDirectoryVariable = "TAKTIQ_RELEASES_DIR";

        private readonly DirectoryInfo workingDirectory;
        private readonly string releasesDirectory;
        private readonly string targetVersion;
        // Kept for a download from a server; a release folder needs no proxy.
        private IWebProxy webProxy;
        private string versionFileName;
        private string appFileName;
        private string appArguments;
        private DirectoryInfo release;
        private string installedVersion;
        private string installedDirectory;

        private TaktiqVersionControlUpdater(DirectoryInfo workingDirectory, string releasesDirectory, string targetVersion)
        {
            this.workingDirectory = workingDirectory;
            this.releasesDirectory = releasesDirectory;
            this.targetVersion = targetVersion;
        }

        public event Func<Task> OnPreparing;
        public event Func<UpdateEventArgs, Task> OnPrepared;
        public event Func<Task> OnDownloading;
        public event Func<DownloadProgressEventArgs, Task> OnDownloadProgressChanged;
        public event Func<UpdateEventArgs, Task> OnDownloaded;
        public event Func<Task> OnInstalling;
        public event Func<UpdateEventArgs, Task> OnInstalled;
        public event Func<UpdateEventArgs, Task> OnAppStarted;

        /// <summary>
        /// targetVersion null installs the highest version there is.
        /// </summary>
        public static TaktiqVersionControlUpdater Configure(DirectoryInfo workingDirectory, string releasesDirectory, string targetVersion)
        {
            return new TaktiqVersionControlUpdater(workingDirectory, releasesDirectory, targetVersion);
        }

        public TaktiqVersionControlUpdater Proxy(IWebProxy proxy)
        {
            webProxy = proxy;
            return this;
        }

        public TaktiqVersionControlUpdater DetermineVersionWith(string fileName)
        {
            versionFileName = fileName;
            return this;
        }

        public TaktiqVersionControlUpdater RunAppAfterInstallation(string fileName)
        {
            appFileName = fileName;
            return this;
        }

        public TaktiqVersionControlUpdater Arguments(string arguments)
        {
            appArguments = arguments;
            return this;
        }

        /// <summary>
        /// Prepares, downloads, installs and starts the app, each stage between its events; the
        /// events are raised on the caller's synchronization context, and a failed stage ends the
        /// update.
        /// </summary>
        public async Task UpdateAsync()
        {
            var progress = new Progress<int>(percentage => OnDownloadProgressChanged?.Invoke(new DownloadProgressEventArgs(percentage)));

            if (await RunStage(OnPreparing, Prepare, OnPrepared)
                && await RunStage(OnDownloading, () => Download(progress), OnDownloaded)
                && await RunStage(OnInstalling, Install, OnInstalled))
            {
                await RunStage(null, StartApp, OnAppStarted);
            }
        }

        private async Task<bool> RunStage(Func<Task> before, Action stage, Func<UpdateEventArgs, Task> after)
        {
            await (before?.Invoke() ?? Task.CompletedTask);

            UpdateEventArgs result;
            try
            {
                await Task.Run(stage);
                result = new UpdateEventArgs(true, null, installedVersion);
            }
            catch (Exception ex)
            {
                result = new UpdateEventArgs(false, ex, installedVersion);
            }

            await (after?.Invoke(result) ?? Task.CompletedTask);
            return result.IsSuccessful;
        }

        private void Prepare()
        {
            var releases = releasesDirectory ?? Environment.GetEnvironmentVariable(ReleasesDirectoryVariable)
                ?? throw new InvalidOperationException($"No release folder is set: set {ReleasesDirectoryVariable}.");

            var versions = new DirectoryInfo(releases).GetDirectories()
                .Where(directory => ParseVersion(directory.Name) != null)
                .OrderByDescending(directory => ParseVersion(directory.Name));

            release = (targetVersion == null ? versions.FirstOrDefault() : versions.FirstOrDefault(directory => ParseVersion(directory.Name) == ParseVersion(targetVersion)))
                ?? throw new DirectoryNotFoundException($"Version {targetVersion ?? "(any)"} is not in {releases}.");
        }

        private void Download(IProgress<int> progress)
        {
            var files = release.GetFiles("*", SearchOption.AllDirectories);
            for (var i = 0; i < files.Length; i++)
            {
                var target = Path.Combine(workingDirectory.FullName, files[i].FullName.Substring(release.FullName.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                files[i].CopyTo(target, true);
                progress.Report((i + 1) * 100 / files.Length);
            }
        }

        /// <summary>
        /// The version is the file version of the file named by DetermineVersionWith, else the
        /// release folder's name; the downloaded files become the folder of that name beside the
        /// working directory.
        /// </summary>
        private void Install()
        {
            var versionFile = Path.Combine(workingDirectory.FullName, versionFileName);
            var fileVersion = File.Exists(versionFile) ? FileVersionInfo.GetVersionInfo(versionFile) : null;
            installedVersion = string.IsNullOrEmpty(fileVersion?.FileVersion)
                ? release.Name
                : $"{fileVersion.FileMajorPart}.{fileVersion.FileMinorPart}.{fileVersion.FileBuildPart}.{fileVersion.FilePrivatePart}";

            installedDirectory = Path.Combine(workingDirectory.Parent.FullName, installedVersion);
            if (Directory.Exists(installedDirectory))
            {
                Directory.Delete(installedDirectory, true);
            }

            Directory.Move(workingDirectory.FullName, installedDirectory);
        }

        private void StartApp()
        {
            Process.Start(new ProcessStartInfo(Path.Combine(installedDirectory, appFileName), appArguments)
            {
                WorkingDirectory = installedDirectory
            });
        }

        private static Version ParseVersion(string name)
        {
            return Version.TryParse(name.StartsWith("release-") ? name.Substring("release-".Length) : name, out var version) ? version : null;
        }
    }
}
