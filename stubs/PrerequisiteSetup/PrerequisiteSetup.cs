// Stand-in for Microsoft's prerequisite setups (dotNet_setup.exe, VC_redist.x86.exe, VC_redist.x64.exe), host programs
// that are not rebuilt here. It ends as a real silent install does: 0 when run silently (/q), else 1639
// (ERROR_INVALID_COMMAND_LINE).
using System;

class PrerequisiteSetup
{
    static int Main(string[] args)
    {
        return Array.IndexOf(args, "/q") >= 0 ? 0 : 1639;
    }
}
