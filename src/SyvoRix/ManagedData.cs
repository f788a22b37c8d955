using System;

namespace SyvoRix
{
    /// <summary>
    /// Captions of the Windows Installer message boxes; the wizard sets them in its language.
    /// </summary>
    public static class ManagedData
    {
        public static String g_MSIMessageCaption_FatalError;
        public static String g_MSIMessageCaption_Error;
        public static String g_MSIMessageCaption_Warning;
    }
}
