using AssemblySuite.Elevator;
using AssemblySuite.Elevator.Common;

namespace AssemblySuite.Installer
{
    /// <summary>
    /// The Installer's command line, read as the Elevator reads it.
    /// </summary>
    public class InstallerArguments
    {
        public InstallerArguments(string[] args)
        {
            Product = new ElevatorArguments(args).ProductOverride ?? RalvoviaProduct.AssemblySuite;
        }

        /// <summary>
        /// From --Product; AssemblySuite when none or an unknown one is given.
        /// </summary>
        public RalvoviaProduct Product { get; }
    }
}
