namespace Velvetia.SimpleServerMonitor
{
    /// <summary>
    /// Custom command that is passed to the service's ExecuteCommand(int command)
    /// </summary>
    enum CustomServiceCommand
    {
        /// <summary>
        /// Custom service command codes must be in the range 128 to 255.
        /// </summary>
        LoadConfiguration = 150,
        SaveConfiguration = 151
    }
}
