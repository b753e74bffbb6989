using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Stylet;

namespace AssemblySuite.Elevator.MessageBox
{
    /// <summary>
    /// The Elevator's message box: the text and one button for each result of the button set.
    /// </summary>
    public class MessageBoxViewModel : Screen, IMessageBoxViewModel
    {
        private static readonly Dictionary<MessageBoxButton, MessageBoxResult[]> ButtonResults = new Dictionary<MessageBoxButton, MessageBoxResult[]>
        {
            [MessageBoxButton.OK] = new[] { MessageBoxResult.OK },
            [MessageBoxButton.OKCancel] = new[] { MessageBoxResult.OK, MessageBoxResult.Cancel },
            [MessageBoxButton.YesNo] = new[] { MessageBoxResult.Yes, MessageBoxResult.No },
            [MessageBoxButton.YesNoCancel] = new[] { MessageBoxResult.Yes, MessageBoxResult.No, MessageBoxResult.Cancel }
        };

        public string Text { get; private set; }

        /// <summary>
        /// Each button's result and label.
        /// </summary>
        public List<KeyValuePair<MessageBoxResult, string>> Buttons { get; private set; }

        public MessageBoxResult ClickedButton { get; private set; }

        /// <summary>
        /// A label from buttonLabels replaces the result's name. The icon and the default result
        /// are not shown.
        /// </summary>
        public void Setup(
            string messageBoxText,
            string caption,
            MessageBoxButton buttons,
            MessageBoxImage icon,
            MessageBoxResult defaultResult,
            MessageBoxResult cancelResult,
            IDictionary<MessageBoxResult, string> buttonLabels)
        {
            Text = messageBoxText;
            DisplayName = caption;
            ClickedButton = cancelResult;
            Buttons = ButtonResults[buttons]
                .Select(result => new KeyValuePair<MessageBoxResult, string>(
                    result,
                    buttonLabels != null && buttonLabels.TryGetValue(result, out var label) ? label : result.ToString()))
                .ToList();
        }

        public void ButtonClicked(MessageBoxResult result)
        {
            ClickedButton = result;
            RequestClose();
        }
    }
}
