/*
 * Checks CiceApp on its own: running a program on the process thread and reading the step's
 * result, checking an Authenticode signature against an expected subject, and reading an MSI's
 * properties and installing it. Each test gets a new temporary folder, which Dispose deletes with
 * everything in it.
 */
using SyvoRix;
using System;
using System.IO;
using System.Threading;
using Xunit;

public class CiceAppTests : IDisposable
{
    readonly string folder = TestData.NewFolder();

    public void Dispose() => Directory.Delete(folder, true);

    /// <summary>
    /// Polls up to 600 times at 100 ms, about 60 s. Returns the success flag the finished step
    /// reported, or false if the step never finished in that time.
    /// </summary>
    static bool waitForStep(CiceApp app, InstallStep step)
    {
        bool success = false;
        for (int i = 0; i < 600 && !app.isProcessThreadStepFinished(step, ref success); i++)
            Thread.Sleep(100);
        return success;
    }

    [Fact]
    public void ProcessStepReportsSuccessFailureAndStop()
    {
        var app = new CiceApp("2024", folder, "en");
        // The Unix programs true and false exit with 0 and 1, so the first step reports success
        // and the second reports failure.
        Assert.True(app.launchProcess("true", "", false));
        Assert.True(waitForStep(app, InstallStep.ExtractSetupArchive));
        Assert.True(app.launchProcess("false", "", true));
        Assert.False(waitForStep(app, InstallStep.InstallDotNet));

        // sleep 60 outlasts the first check, so the step is still unfinished there; after
        // stopProcessThreadStep it finishes, and with failure.
        Assert.True(app.launchProcess("sleep", "60", false));
        bool success = false;
        Assert.False(app.isProcessThreadStepFinished(InstallStep.InstallVCx86, ref success));
        app.stopProcessThreadStep(InstallStep.InstallVCx86);
        Assert.False(waitForStep(app, InstallStep.InstallVCx86));
        // A program file that does not exist makes launchProcess itself return false.
        Assert.False(app.launchProcess(Path.Combine(folder, "missing.exe"), "", false));
    }

    [Fact]
    public void SignatureMustBeThereAndFromTheExpectedSubject()
    {
        var app = new CiceApp("2024", folder, "en");
        string file = Path.Combine(folder, "setup.exe");
        File.Copy(TestData.Built("WebView2Installer.exe"), file);
        // An unsigned copy fails, and so does a signature whose organisation differs from the
        // expected RDN.
        Assert.False(app.verifyEmbeddedSignature(file, TestData.TormeraRdn));
        TestData.Sign(file, TestData.TormeraSubject);
        Assert.True(app.verifyEmbeddedSignature(file, TestData.TormeraRdn));
        TestData.Sign(file, TestData.TormeraSubject.Replace("O=Tormera AG", "O=Someone Else"));
        Assert.False(app.verifyEmbeddedSignature(file, TestData.TormeraRdn));
    }

    [Fact]
    public void MsiPropertiesAreReadAndPackageInstallsIntoChosenFolder()
    {
        File.WriteAllText(Path.Combine(folder, "Tormera.exe"), "player");
        string msi = TestData.BuildMsi(folder, "Setup_Tormera.msi", "Tormera.exe");
        string target = Path.Combine(folder, "Program Files", "Tormera 2024");
        var app = new CiceApp("2024", target, "en");

        DataFromMSI data = app.updateProductPropertiesFromMsi(msi);
        // These values come from the Property table and Version that TestData.BuildMsi writes; the
        // child folder name is the last part, "Tormera 2024".
        Assert.Equal(@"Tormera\Tormera 2024", data.appDataFolderFromMsi);
        Assert.Equal("Tormera 2024", data.appDataChildFolderName);
        Assert.Equal(@"Tormera\Tormera 2024", data.regKeyNameFromMsi);
        Assert.Equal("24.1.0", data.versionFromMsi);

        Assert.True(app.step_LaunchPCInstallation(msi));
        Assert.True(waitForStep(app, InstallStep.RunTormeraMsi));
        Assert.Equal("player", File.ReadAllText(Path.Combine(target, "Tormera.exe")));
    }

    [Fact]
    public void BrokenMsiFailsToInstall()
    {
        string msi = Path.Combine(folder, "broken.msi");
        File.WriteAllText(msi, "not a package");
        var app = new CiceApp("2024", Path.Combine(folder, "target"), "en");
        // A file that is not an MSI yields no version. The install is still launched, but its step
        // reports failure.
        Assert.Null(app.updateProductPropertiesFromMsi(msi).versionFromMsi);
        Assert.True(app.step_LaunchPCInstallation(msi));
        Assert.False(waitForStep(app, InstallStep.RunTormeraMsi));
    }
}
