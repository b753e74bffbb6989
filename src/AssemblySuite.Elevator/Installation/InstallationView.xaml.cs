/*
 * Progress window's code-behind, found by WindowManager from InstallationViewModel's name.
 */
namespace AssemblySuite.Elevator.Installation
{
    public partial class InstallationView
    {
        public InstallationView()
        {
            InitializeComponent();
        }
    }
}
