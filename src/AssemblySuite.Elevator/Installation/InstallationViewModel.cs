using AssemblySuite.Elevator.Common;
using Stylet;

namespace AssemblySuite.Elevator.Installation
{
    /// <summary>
    /// The progress window of an installation, repair or uninstallation; ShellViewModel sets its
    /// text and value (0 to 100) from the UI thread and from worker threads.
    /// </summary>
    public class InstallationViewModel : Screen
    {
        private string progressText;
        private int progressValue;

        public InstallationViewModel(RalvoviaProduct product, string targetVersion)
        {
            DisplayName = string.IsNullOrWhiteSpace(targetVersion) ? product.ToString() : $"{product} {targetVersion}";
        }

        public string ProgressText
        {
            get => progressText;
            set => SetAndNotify(ref progressText, value);
        }

        public int ProgressValue
        {
            get => progressValue;
            set => SetAndNotify(ref progressValue, value);
        }
    }
}
