namespace ManagedInterfaces
{
    /// <summary>
    /// The product views; new-style values start at 1000 (values below 1000 are OLD_TormeraViewType).
    /// </summary>
    public enum TormeraViewType
    {
        TormeraOne = 1000,
        Radio,
        Movie,
        Music,
        MusicRecorder,
        TVRecorder,
        TormeraMusicEdition,
        TormeraZalneTia,
        TormeraRadioEdition,
        TormeraOneEdition,
        TormeraFreeware,
        Undefined,
        UNKNOWN
    }

    /// <summary>
    /// The product views as older setups wrote them; all below 1000, TormeraOne the lowest.
    /// </summary>
    public enum OLD_TormeraViewType
    {
        TormeraOne = 0,
        Radio,
        Movie,
        Music,
        MusicRecorder,
        TVRecorder,
        TormeraMusictube,
        TormeraZalneTia,
        TormeraRadioEdition,
        TormeraOneEdition
    }
}
