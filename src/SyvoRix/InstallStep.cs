/*
 * Names the stages of an install sequence as enum values numbered from zero.
 */
namespace SyvoRix {
    public enum InstallStep {
        /// <summary>
        /// Being first, Idle is the default for any unset InstallStep.
        /// </summary>
        Idle,
        DownloadSetupArchive,
        ExtractSetupArchive,
        UpdateMsiFile,
        InstallDotNet,
        InstallVCx86,
        InstallVCx64,
        RunTormeraMsi,
        StartTormeraPlayer
    }
}
