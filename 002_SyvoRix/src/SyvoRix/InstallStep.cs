namespace SyvoRix {
    /// <summary>
    /// Members are declared in execution order; inserting one shifts later numeric values.
    /// </summary>
    public enum InstallStep {
        Begin,
        DownloadSetupArchive,
        UnpackSetupArchive,
        UpdatePropertiesFromMsi,
        InstallDotNet,
        InstallVCRedist,
        RunMSI,
        StartTormera
    }
}
