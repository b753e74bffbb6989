// Stand-in for Stylet's Bootstrapper, written from this repository's calls: it starts the
// application with the root view model made through StyletIoC.
using System.Windows;
using System.Windows.Threading;
using StyletIoC;

namespace Stylet
{
    /// <summary>
    /// What ApplicationLoader sets up on the application.
    /// </summary>
    public interface IBootstrapper
    {
        void Setup(Application application);
    }

    public abstract class Bootstrapper<TRootViewModel> : IBootstrapper
    {
        /// <summary>
        /// Startup, raised inside Application.OnStartup's base call, starts the root view model;
        /// Exit and DispatcherUnhandledException go to OnExit and OnUnhandledException.
        /// </summary>
        public void Setup(Application application)
        {
            application.Startup += (sender, e) => Start();
            application.Exit += (sender, e) => OnExit(e);
            application.DispatcherUnhandledException += (sender, e) => OnUnhandledException(e);
        }

        private void Start()
        {
            OnStart();

            var builder = new StyletIoCBuilder();
            builder.Bind<IWindowManager>().To<WindowManager>();
            ConfigureIoC(builder);
            var container = builder.BuildContainer();
            Configure();

            container.Get<IWindowManager>().ShowWindow(container.Get<TRootViewModel>());
            OnLaunch();
        }

        protected virtual void OnStart()
        {
        }

        protected virtual void ConfigureIoC(IStyletIoCBuilder builder)
        {
        }

        protected virtual void Configure()
        {
        }

        protected virtual void OnLaunch()
        {
        }

        protected virtual void OnExit(ExitEventArgs e)
        {
        }

        protected virtual void OnUnhandledException(DispatcherUnhandledExceptionEventArgs e)
        {
        }
    }
}
