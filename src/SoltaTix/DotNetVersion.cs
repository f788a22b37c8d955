using Microsoft.Win32;

namespace SoltaTix
{
    public static class DotNetVersion
    {
        /// <summary>The release number of .NET Framework 4.8.</summary>
        private const int DotNet48Release = 528040;

        /// <summary>
        /// True when the installed .NET Framework 4 is older than 4.8, or missing.
        /// </summary>
        public static bool ShouldInstallOurDotNetVersion
        {
            get
            {
                object release = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full", "Release", null);
                return !(release is int) || (int)release < DotNet48Release;
            }
        }
    }
}
