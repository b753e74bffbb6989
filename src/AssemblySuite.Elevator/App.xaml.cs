/*
 * Parses the command line at startup into the static Arguments that the rest of the program reads.
 */
using System.Windows;
using AssemblySuite.Elevator.Common;
using AssemblySuite.Elevator.Shell;
using Microsoft.Extensions.Configuration;

namespace AssemblySuite.Elevator
{
    public partial class App : Application
    {
        public static ElevatorArguments Arguments;

        protected override void OnStartup(StartupEventArgs e)
        {
            // Assigned before base.OnStartup raises the Startup event, so startup handlers already
            // see the parsed arguments.
            Arguments = new ElevatorArguments(e.Args);
            base.OnStartup(e);
        }
    }
}
