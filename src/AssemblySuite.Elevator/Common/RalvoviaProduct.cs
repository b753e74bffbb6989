namespace AssemblySuite.Elevator.Common
{
    /// <summary>
    /// The products the Elevator and the Installer can start, install and remove; the name is the
    /// folder name under RALVOVIA and the value of --Product.
    /// </summary>
    public enum RalvoviaProduct
    {
        AssemblySuite
    }
}
