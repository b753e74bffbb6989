// Stand-in for Stylet's Screen, written from this repository's calls: a view model with a title,
// property-change notification, activation, its view's Loaded and a way to close its window.
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;

namespace Stylet
{
    public class Screen : INotifyPropertyChanged
    {
        private string displayName;
        private Window view;
        private bool isActivated;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The title of its window.
        /// </summary>
        public string DisplayName
        {
            get => displayName;
            set => SetAndNotify(ref displayName, value);
        }

        /// <summary>
        /// Closes the window that shows this screen.
        /// </summary>
        public void RequestClose()
        {
            view?.Close();
        }

        /// <summary>
        /// Called once, when the window manager first shows this screen.
        /// </summary>
        protected virtual void OnInitialActivate()
        {
        }

        /// <summary>
        /// Called when its view's Loaded event fires.
        /// </summary>
        protected virtual void OnViewLoaded()
        {
        }

        protected void SetAndNotify<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        internal void AttachView(Window window)
        {
            view = window;
            window.Loaded += (sender, e) => OnViewLoaded();
        }

        internal void Activate()
        {
            if (!isActivated)
            {
                isActivated = true;
                OnInitialActivate();
            }
        }
    }
}
