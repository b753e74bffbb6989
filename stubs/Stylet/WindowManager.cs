// Stand-in for Stylet's window manager and message box contract, written from this repository's
// calls: a view model's view is the type of the same name less "Model" in the same assembly.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Data;
using StyletIoC;

namespace Stylet
{
    public interface IWindowManager
    {
        void ShowWindow(object viewModel);

        MessageBoxResult ShowMessageBox(
            string messageBoxText,
            string caption = "",
            MessageBoxButton buttons = MessageBoxButton.OK,
            MessageBoxImage icon = MessageBoxImage.None,
            MessageBoxResult defaultResult = MessageBoxResult.None,
            MessageBoxResult cancelResult = MessageBoxResult.None,
            IDictionary<MessageBoxResult, string> buttonLabels = null);
    }

    /// <summary>
    /// The view model of the window ShowMessageBox shows.
    /// </summary>
    public interface IMessageBoxViewModel
    {
        /// <summary>
        /// The button clicked; cancelResult when the box was closed otherwise.
        /// </summary>
        MessageBoxResult ClickedButton { get; }

        void Setup(
            string messageBoxText,
            string caption,
            MessageBoxButton buttons,
            MessageBoxImage icon,
            MessageBoxResult defaultResult,
            MessageBoxResult cancelResult,
            IDictionary<MessageBoxResult, string> buttonLabels);
    }

    public class WindowManager : IWindowManager
    {
        private readonly IContainer container;

        public WindowManager(IContainer container)
        {
            this.container = container;
        }

        /// <summary>
        /// Activates the view model, then shows its window unless the activation shut the
        /// application down.
        /// </summary>
        public void ShowWindow(object viewModel)
        {
            var window = CreateWindow(viewModel);
            if (!window.Dispatcher.HasShutdownStarted)
            {
                window.Show();
            }
        }

        public MessageBoxResult ShowMessageBox(
            string messageBoxText,
            string caption = "",
            MessageBoxButton buttons = MessageBoxButton.OK,
            MessageBoxImage icon = MessageBoxImage.None,
            MessageBoxResult defaultResult = MessageBoxResult.None,
            MessageBoxResult cancelResult = MessageBoxResult.None,
            IDictionary<MessageBoxResult, string> buttonLabels = null)
        {
            var viewModel = container.Get<IMessageBoxViewModel>();
            viewModel.Setup(messageBoxText, caption, buttons, icon, defaultResult, cancelResult, buttonLabels);
            CreateWindow(viewModel).ShowDialog();
            return viewModel.ClickedButton;
        }

        private static Window CreateWindow(object viewModel)
        {
            var viewModelType = viewModel.GetType();
            var viewType = viewModelType.Assembly.GetType(Regex.Replace(viewModelType.FullName, "Model$", string.Empty), throwOnError: true);
            var window = (Window)Activator.CreateInstance(viewType);
            window.DataContext = viewModel;

            if (viewModel is Screen screen)
            {
                window.SetBinding(Window.TitleProperty, new Binding(nameof(Screen.DisplayName)));
                screen.AttachView(window);
                screen.Activate();
            }

            return window;
        }
    }
}
