using System.Windows;
using Stylet;

namespace AssemblySuite.Installer.Shell
{
    /// <summary>
    /// Interaction logic for ShellView.xaml
    /// </summary>
    public partial class ShellView : Window
    {
        /// <summary>
        /// InitializeComponent loads ShellView.xaml; named elements are null until it runs.
        /// </summary>
        public ShellView()
        {
            InitializeComponent();
        }
    }
}
