/*
 * Message box window whose buttons report their result to MessageBoxViewModel.
 */
using System.Windows;

namespace AssemblySuite.Elevator.MessageBox
{
    public partial class MessageBoxView
    {
        public MessageBoxView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Each button's Tag must hold a MessageBoxResult, or the cast throws.
        /// </summary>
        private void OnButtonClick(object sender, RoutedEventArgs e)
        {
            ((MessageBoxViewModel)DataContext).ButtonClicked((MessageBoxResult)((FrameworkElement)sender).Tag);
        }
    }
}
