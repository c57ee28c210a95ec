namespace SelbeRia
{
    /// <summary>
    /// The parts of the agent that write their own log file (see AVLog).
    /// </summary>
    public enum LogSource
    {
        SettingsProvider,
        AutorunsCollector,
        EventLogCollector,
        SysmonLogCollector,
        InventoryCollector,
        CleanupJobs,
        InDepthAnalysis,
        SecuritySoftware,
        SigCheck,
        UninstallJobs,
        MacroInfoCollector,
        ThorAnalysisCollector,
        FileAnalysisCollector,
        NetworkAdapterTrackingCollector,
        SecurityControlCollector,
        RemediationJobs,
        GenericArtifactsCollector,
        DeviceInfoCollector
    }
}
