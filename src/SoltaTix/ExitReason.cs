namespace SoltaTix
{
    /// <summary>
    /// Why the installer ends; the program exits with its value.
    /// </summary>
    public enum ExitReason
    {
        Success,
        Canceled,
        CannotDownloadArchive,
        UnknownFailure,
        MSIError,
        InstallationDenied,
        CannotStartTormera,
        TormeraCrashed
    }
}
