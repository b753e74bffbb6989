using Stylet;
using Stylet.Xaml;
using System.Windows.Controls;

namespace AssemblySuite.Elevator.Shell
{
    /// <summary>
    /// Interaction logic for ShellView.xaml
    /// </summary>
    public partial class ShellView
    {
        /// <summary>
        /// Loads the markup from ShellView.xaml; Stylet pairs this view with ShellViewModel.
        /// </summary>
        public ShellView()
        {
            InitializeComponent();
        }
    }
}
