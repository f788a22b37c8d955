// Stand-in for Microsoft's WebView2 setup (MicrosoftEdgeWebview2Setup.exe), a host program that is not
// rebuilt here. Run with "/silent /install" it registers a WebView2 version where a real install does
// (the EdgeUpdate client's "pv" value) and exits 0; other arguments exit 1.
using Microsoft.Win32;
using System;

class MicrosoftEdgeWebview2Setup
{
    static int Main(string[] args)
    {
        if (Array.IndexOf(args, "/install") < 0)
            return 1;
        Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}", "pv", "120.0.2210.91");
        return 0;
    }
}
