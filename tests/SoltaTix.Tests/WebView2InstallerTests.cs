/*
 * Runs the built WebView2Installer.exe under Mono in a new folder and reads the line it logs to
 * the registry. With the setup program copied in, the first run installs and the second finds a
 * version already installed. Without it, the run logs an error.
 */
using System;
using System.IO;
using Xunit;

public class WebView2InstallerTests : IDisposable
{
    const string LogKey = @"SOFTWARE\Tormera";
    const string ClientKey = @"SOFTWARE\WOW6432Node\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";
    readonly string folder = Path.Combine(Path.GetTempPath(), "wv2-" + Guid.NewGuid().ToString("N"));

    public WebView2InstallerTests()
    {
        // Clearing first removes registry values and any folder left by an earlier failed run.
        Dispose();
        Directory.CreateDirectory(folder);
        copyExe("WebView2Installer.exe");
    }

    public void Dispose()
    {
        Fresh.In(f => f.DeleteKey(LogKey) && f.DeleteKey(ClientKey));
        if (Directory.Exists(folder))
            Directory.Delete(folder, true);
    }

    void copyExe(string name)
    {
        File.Copy(TestData.Built(name), Path.Combine(folder, name));
        // Mono starts a program from the working folder only when it is marked executable.
        Fresh.Run(folder, "chmod", "+x " + name);
    }

    string runInstaller()
    {
        Fresh.Run(folder, "mono", "WebView2Installer.exe");
        // Reading the logged line in a fresh domain sees what the installer process wrote.
        return (string)Fresh.In(f => f.GetValue(@"HKEY_LOCAL_MACHINE\" + LogKey, "WebViewInstallation"));
    }

    [Fact]
    public void InstallsOnceThenReportsInstalledVersion()
    {
        copyExe("MicrosoftEdgeWebview2Setup.exe");
        Assert.Matches("  Finished with exit code 0 in [0-9]+ seconds$", runInstaller());
        // The first run leaves the client key, so the second reports the installed version instead
        // of installing again.
        Assert.EndsWith("  WebView2 already installed, pv=120.0.2210.91", runInstaller());
    }

    [Fact]
    public void MissingSetupIsLoggedAsError()
    {
        // Only the installer is copied here, so the setup program is missing and an error is
        // logged.
        Assert.Matches("  ERROR '.+' in [0-9]+ seconds$", runInstaller());
    }
}
