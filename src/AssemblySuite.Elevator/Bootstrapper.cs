/*
 * Configures the Stylet application around ShellViewModel. It derives install parameters from the
 * parsed command line, creates a logger under the resolved base path, binds the message box view
 * model for injection, and logs the exit code and any unhandled dispatcher exception.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using AssemblySuite.Elevator.Common;
using AssemblySuite.Elevator.MessageBox;
using AssemblySuite.Elevator.Shell;
using Microsoft.Extensions.Configuration;
using StyletIoC;
using Stylet;

namespace AssemblySuite.Elevator
{
    public class Bootstrapper : Bootstrapper<ShellViewModel>
    {
        private Logger logger;

        public IConfigurationRoot Configuration { get; set; }

        protected override void OnStart()
        {
            var installParams = DetermineInstallParameters.ForArguments(App.Arguments);

            // OnExit and OnUnhandledException dereference this field, so they rely on OnStart
            // having run first.
            logger = Logger.ForElevator(installParams.BasePath);
        }

        protected override void ConfigureIoC(IStyletIoCBuilder builder)
        {
            builder.Bind<IMessageBoxViewModel>().To<MessageBox.MessageBoxViewModel>();
        }

        protected override void Configure()
        {
        }

        protected override void OnLaunch()
        {
        }

        protected override void OnExit(ExitEventArgs e)
        {
            logger.Log("Exiting with code " + e.ApplicationExitCode);
        }

        protected override void OnUnhandledException(DispatcherUnhandledExceptionEventArgs e)
        {
            logger.Log("Unhandled Exception", e.Exception);
        }
    }
}
