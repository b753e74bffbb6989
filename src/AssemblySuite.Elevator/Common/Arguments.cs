namespace AssemblySuite.Elevator.Common
{
    /// <summary>
    /// Options for the program the Elevator starts, in the form ElevatorArguments reads back, as
    /// that program may be the next version's Elevator.exe.
    /// </summary>
    public static class Arguments
    {
        public static string CallingPid(int pid)
        {
            return $"--CallingPid {pid}";
        }

        public static string CallingProcessPath(string path)
        {
            return $"--CallingProcessPath \"{path}\"";
        }

        /// <summary>
        /// Empty when there is no proxy server, as ElevatorArguments.GetProxy then uses none.
        /// </summary>
        public static string ToAssemblySuiteProxyArguments(ProxySettings proxySettings)
        {
            return string.IsNullOrWhiteSpace(proxySettings?.Server) ? string.Empty : $"--Proxy {ProxySettingsSerialization.Serialize(proxySettings)}";
        }

        public static string OpenFilePath(string path)
        {
            return string.IsNullOrEmpty(path) ? string.Empty : $"--OpenFile \"{path}\"";
        }
    }
}
