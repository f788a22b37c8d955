/*
 * Runs whole installations end to end. Each test builds a signed or unsigned setup archive, or an
 * unpacked folder, from prebuilt programs and a wixl MSI, and may serve it through a local mirror
 * process that the setup reaches as its HTTP proxy. Flow then drives InstallerSteps tick by tick
 * in a fresh application domain. The test checks the traced steps, the final exit reason, and the
 * files, registry values and firewall rules left behind. The trace crosses the domain boundary as
 * strings, and its last entry is the exit reason.
 */
using SoltaTix;
using SyvoRix;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

/// <summary>
/// One installation, in its own application domain (InstallerSteps.currentStep is static), started as App starts it
/// and driven as ProgressDialog.runInstallerStepSilently drives it. Each tick's step, progress and text is traced.
/// </summary>
public class Flow : MarshalByRefObject
{
    /// <summary>
    /// Starts the installation the way App does: config file, view data, CiceApp, then language.
    /// Every step from DownloadSetupArchive to StartTormeraPlayer gets a fixed progress value taken
    /// from the array by the step's enum value, with the step's own name as its display text.
    /// </summary>
    public string[] Run(string appFolder, string installDir, string archivePath, bool skipDownload, InstallStep cancelAt)
    {
        ConfigFile configFile = ConfigFile.load(Path.Combine(appFolder, "SoltaTix.ini"));
        ViewDependentData.createInstance(configFile, App.ProductGeneration);
        var iceApp = new CiceApp(App.ProductGeneration, installDir, "en");
        configFile.Language = iceApp.getCurrentLanguage();
        var steps = new InstallerSteps(iceApp, appFolder, archivePath, skipDownload, new InstallerLoggingAPI());
        var progress = new[] { 0, 20, 30, 33, 40, 42, 45, 85, 100 };
        for (var step = InstallStep.DownloadSetupArchive; step <= InstallStep.StartTormeraPlayer; step++)
            steps.setStepDisplayTextAndProgress(step, progress[(int)step], step.ToString());

        var trace = new List<string>();
        ExitReason? exitReason = null;
        // Replacing the exit action captures the reason instead of ending the process, and a set
        // reason ends the loop below.
        steps.actionExitInstaller = reason => exitReason = reason;
        // A step that never ends fails the test, with an empty exit reason, instead of hanging it.
        for (var deadline = DateTime.Now.AddMinutes(2); exitReason == null && DateTime.Now < deadline; )
        {
            // A line is traced only when the tick reports true. Each line is "step percent info";
            // stepsOf and the percentage check split it on spaces.
            if (steps.onTimerTick())
                trace.Add(InstallerSteps.currentStep + " " + steps.CurrentProgressPercentage + " " + steps.CurrentStepAdditionalInfo);
            // cancelInstaller is called on every pass while the current step equals cancelAt, so
            // the cancel tests can stop the install inside a chosen step.
            if (InstallerSteps.currentStep == cancelAt)
                steps.cancelInstaller();
            Thread.Sleep(InstallerSteps.TIMER_TICK);
        }
        trace.Add(exitReason.ToString());
        return trace.ToArray();
    }

    public bool Cleanup(string appFolder)
    {
        // Only cleanup is needed here, so the installer is built with nulls for everything except
        // the app folder.
        new InstallerSteps(null, appFolder, null, false, null).cleanup();
        return true;
    }
}

public class InstallerStepsTests : IDisposable
{
    const string DotNetKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full";
    const string SettingsKey = @"SOFTWARE\Tormera\Tormera 2024";
    /// <summary>
    /// The fixed temporary folder into which the archive is extracted; the download test reads the
    /// rewritten AppData files from it.
    /// </summary>
    static readonly string ExtractFolder = Path.Combine(Path.GetTempPath(), "Tormera", "TempSFX");
    readonly string appFolder = TestData.NewFolder();
    readonly string installDir;
    /// <summary>
    /// The netsh program placed first on PATH records the rules it is asked to add in this file,
    /// which sits beside the built files and is shared by all tests.
    /// </summary>
    readonly string netshRules = TestData.Built(Path.Combine("netsh", "firewall-rules.txt"));
    Process mirror;

    static InstallerStepsTests()
    {
        // Prefixing PATH makes the setup run the built netsh instead of any netsh already on the
        // system.
        Environment.SetEnvironmentVariable("PATH", TestData.Built("netsh") + ":" + Environment.GetEnvironmentVariable("PATH"));
    }

    public InstallerStepsTests()
    {
        installDir = Path.Combine(appFolder, "Program Files", "Tormera 2024");
        // The ini starts with ProductVersion=2023.5. The download test expects 2024.1.0 in the
        // saved copy, so the version saved there does not come from this file.
        File.WriteAllText(Path.Combine(appFolder, "SoltaTix.ini"), "[Setup]\nView=TormeraOne\nProductVersion=2023.5\n");
        // Deleting the rules file means a test only sees rules added by its own run.
        File.Delete(netshRules);
    }

    public void Dispose()
    {
        stopMirror();
        // The registry keys are deleted in a fresh domain so the deletion is saved when that
        // domain unloads.
        Fresh.In(f => f.DeleteKey(@"SOFTWARE\Tormera") && f.DeleteKey(@"SOFTWARE\Microsoft\NET Framework Setup"));
        Fresh.In((Flow flow) => flow.Cleanup(appFolder));
        Directory.Delete(appFolder, true);
    }

    string[] run(string archivePath, bool skipDownload, InstallStep cancelAt = InstallStep.Idle)
    {
        // Each run gets its own domain because InstallerSteps.currentStep is static and would
        // otherwise carry over from an earlier run.
        return Fresh.In((Flow flow) => flow.Run(appFolder, installDir, archivePath, skipDownload, cancelAt));
    }

    /// <summary>
    /// Drops the final exit-reason entry and keeps each step name once. For example, "InstallVCx86
    /// 40 a" and "InstallVCx86 42 b" give one InstallVCx86.
    /// </summary>
    static IEnumerable<string> stepsOf(string[] trace) => trace.Take(trace.Length - 1).Select(line => line.Split(' ')[0]).Distinct();

    /// <summary>
    /// The setup archive's files: the MSI (with Tormera.exe and post_msi.bat, unless left out), the prerequisite setups
    /// and AppData\LogConfig.
    /// </summary>
    string makePayload(string folder, bool msi = true, bool tormera = true, string dotNetSetup = "PrerequisiteSetup.exe")
    {
        Directory.CreateDirectory(Path.Combine(folder, "AppData", "LogConfig"));
        // The log path names "Tormera 2099". The download test expects it rewritten to "Tormera
        // 2024", the app-data folder from the MSI's properties.
        File.WriteAllText(Path.Combine(folder, "AppData", "LogConfig", "log.xml"), @"<file value=""Tormera\Tormera 2099\Logs\player.log""/>");
        // Any built program can serve as the .NET setup. The unpacked-folder test passes another
        // one there and still sees the install go on to InstallVCx86.
        File.Copy(TestData.Built(dotNetSetup), Path.Combine(folder, "dotNet_setup.exe"));
        File.Copy(TestData.Built("PrerequisiteSetup.exe"), Path.Combine(folder, "VC_redist.x86.exe"));
        File.Copy(TestData.Built("PrerequisiteSetup.exe"), Path.Combine(folder, "VC_redist.x64.exe"));
        if (msi)
        {
            string msiFiles = TestData.NewFolder();
            // A shell script that writes 100000 zero bytes to its output and then creates
            // post_msi.ran beside itself. Because of -e, the marker exists only if the script ran
            // past that output.
            File.WriteAllText(Path.Combine(msiFiles, "post_msi.bat"), "#!/bin/sh -e\nhead -c 100000 /dev/zero\ntouch \"$(dirname \"$0\")/post_msi.ran\"\n");
            File.Copy(TestData.Built("Tormera.exe"), Path.Combine(msiFiles, "Tormera.exe"));
            // With tormera false, the MSI carries only post_msi.bat, so no Tormera.exe is
            // installed and the bundled-archive test ends in CannotStartTormera.
            File.Move(TestData.BuildMsi(msiFiles, "Setup_Tormera.msi", tormera ? new[] { "Tormera.exe", "post_msi.bat" } : new[] { "post_msi.bat" }),
                      Path.Combine(folder, "Setup_Tormera.msi"));
            Directory.Delete(msiFiles, true);
        }
        return folder;
    }

    /// <summary>The self-extracting archive: the stand-in, the marker, the zip's length and the zip; signed unless subject is null.</summary>
    string makeArchive(string path, string subject, bool msi = true, bool tormera = true)
    {
        string payload = makePayload(TestData.NewFolder(), msi, tormera);
        string zip = payload + ".zip";
        ZipFile.CreateFromDirectory(payload, zip);
        byte[] zipBytes = File.ReadAllBytes(zip);
        using (var archive = File.Create(path))
        {
            // Layout: the SetupArchive.exe bytes, the ASCII marker, the zip length as 8 bytes in
            // BitConverter order, then the zip itself. A 5000-byte zip adds 8 bytes holding 5000
            // just before it.
            foreach (byte[] part in new[] { File.ReadAllBytes(TestData.Built("SetupArchive.exe")), Encoding.ASCII.GetBytes("SFXPAYLOAD"), BitConverter.GetBytes((long)zipBytes.Length), zipBytes })
                archive.Write(part, 0, part.Length);
        }
        Directory.Delete(payload, true);
        File.Delete(zip);
        // An unsigned archive still installs when bundled and skipDownload is set. A downloaded
        // one without the expected signature is deleted, as
        // DownloadWithoutTheExpectedSignatureIsDeleted shows.
        if (subject != null)
            TestData.Sign(path, subject);
        return path;
    }

    void stopMirror()
    {
        // Closes the mirror's standard input and waits for it to exit. When no mirror was started,
        // both lines do nothing.
        mirror?.StandardInput.Close();
        mirror?.WaitForExit();
    }

    /// <summary>The download mirror stand-in serves the archive; the setup reaches it as its HTTP proxy.</summary>
    void serve(string archive)
    {
        stopMirror();
        mirror = Process.Start(new ProcessStartInfo("mono", "\"" + TestData.Built("DownloadMirror.exe") + "\" \"" + archive + "\"")
                               { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true });
        // The mirror's first output line is read as its port. http_proxy is process-wide, so the
        // fresh domain running the setup sends its download through the mirror.
        Environment.SetEnvironmentVariable("http_proxy", "http://127.0.0.1:" + mirror.StandardOutput.ReadLine());
    }

    [Fact]
    public void DownloadedArchiveIsInstalledAndTormeraStarted()
    {
        string served = makeArchive(Path.Combine(appFolder, "served.exe"), TestData.TormeraSubject), download = Path.Combine(appFolder, "download.exe");
        serve(served);
        // A larger file left at the download's path by an earlier run is replaced, not overwritten in part.
        File.WriteAllBytes(download, new byte[new FileInfo(served).Length + 4096]);
        string[] trace = run(download, false);
        Assert.Equal(File.ReadAllBytes(served), File.ReadAllBytes(download));

        // Mono has no message-mode named pipe, so Tormera's READY never arrives: it exits first.
        Assert.Equal("TormeraCrashed", trace.Last());
        Assert.Equal(new[] { "DownloadSetupArchive", "ExtractSetupArchive", "UpdateMsiFile", "InstallDotNet", "InstallVCx86", "InstallVCx64", "RunTormeraMsi", "StartTormeraPlayer" }, stepsOf(trace));
        var percentages = trace.Take(trace.Length - 1).Select(line => int.Parse(line.Split(' ')[1])).ToArray();
        // Percentages must never fall from one traced line to the next, including across step
        // changes.
        Assert.Equal(percentages.OrderBy(p => p), percentages);
        // While downloading, the extra info is a percentage, for example "DownloadSetupArchive 20
        // 57%".
        Assert.Contains(trace, line => System.Text.RegularExpressions.Regex.IsMatch(line, "^DownloadSetupArchive [0-9]+ [0-9]+%$"));

        // Both path values repeat the MSI's AppDataFolderName and RegistryKeyName properties,
        // written with CRLF line ends.
        Assert.Equal("[Paths]\r\nAppDataFolderName=Tormera\\Tormera 2024\r\nRegistryKeyName=Tormera\\Tormera 2024\r\nImportFromOlderTormera=true\r\n",
                     File.ReadAllText(Path.Combine(ExtractFolder, "AppData", "ProductPaths.ini")));
        Assert.Equal(@"<file value=""Tormera\Tormera 2024\Logs\player.log""/>", File.ReadAllText(Path.Combine(ExtractFolder, "AppData", "LogConfig", "log.xml")));
        Assert.True(File.Exists(Path.Combine(installDir, "Tormera.exe")));
        Assert.True(File.Exists(Path.Combine(installDir, "post_msi.ran")));
        // One rule is recorded, named from the product generation and pointing at the installed
        // Tormera.exe.
        Assert.Equal("Tormera_2024 " + Path.Combine(installDir, "Tormera.exe") + "\n", File.ReadAllText(netshRules));
        string savedConfig = File.ReadAllText(Path.Combine(installDir, "Update", "SoltaTix.ini"));
        Assert.Contains("ProductVersion=2024.1.0", savedConfig);
        Assert.Contains("Language=en", savedConfig);
        Assert.Equal("Language=en,InstalledTormeraView=1000", Fresh.In(f => f.GetValue(@"HKEY_LOCAL_MACHINE\" + SettingsKey, "SoltaTixSettings")));
    }

    [Fact]
    public void BundledArchiveSkipsDownloadAndDotNet48IsNotInstalledAgain()
    {
        // With this Release value in place, the expected steps below contain no InstallDotNet.
        Fresh.In(f => f.SetValue(DotNetKey, "Release", 528040));
        // An archive under App.SetupArchiveName with skipDownload set makes the trace start at
        // ExtractSetupArchive.
        string[] trace = run(makeArchive(Path.Combine(appFolder, App.SetupArchiveName), null, tormera: false), true);
        Assert.Equal(new[] { "ExtractSetupArchive", "UpdateMsiFile", "InstallVCx86", "InstallVCx64", "RunTormeraMsi", "StartTormeraPlayer", "CannotStartTormera" }, stepsOf(trace).Concat(new[] { trace.Last() }));

        trace = run(makeArchive(Path.Combine(appFolder, "nomsi.exe"), null, msi: false), true);
        // Without an MSI in the archive, the run stops right after extraction with UnknownFailure.
        Assert.Equal(new[] { "ExtractSetupArchive", "UnknownFailure" }, stepsOf(trace).Concat(new[] { trace.Last() }));
    }

    [Fact]
    public void UnpackedDebugFolderSkipsDownloadAndExtractionAndFailedDotNetGoesOn()
    {
        // A DEBUG_SoltaTixArchive folder in the app folder is used as already extracted, so the
        // trace starts at UpdateMsiFile even though download and extraction were not skipped.
        string unpacked = makePayload(Path.Combine(appFolder, "DEBUG_SoltaTixArchive"), msi: false, dotNetSetup: "MicrosoftEdgeWebview2Setup.exe");
        File.WriteAllText(Path.Combine(unpacked, "Setup_Tormera.msi"), "not a package");
        string[] trace = run(Path.Combine(appFolder, "unused.exe"), false);
        Assert.Equal(new[] { "UpdateMsiFile", "InstallDotNet", "InstallVCx86", "InstallVCx64", "RunTormeraMsi", "InstallationDenied" }, stepsOf(trace).Concat(new[] { trace.Last() }));
        Fresh.In((Flow flow) => flow.Cleanup(appFolder));
        // Cleanup leaves the files in the unpacked debug folder in place.
        Assert.True(File.Exists(Path.Combine(unpacked, "Setup_Tormera.msi")));
    }

    [Fact]
    public void DownloadWithoutTheExpectedSignatureIsDeleted()
    {
        string download = Path.Combine(appFolder, "download.exe");
        // Two cases: no signature at all, and a signature whose CN differs from the expected one.
        foreach (string subject in new[] { null, TestData.TormeraSubject.Replace("CN=Tormera AG", "CN=Other") })
        {
            serve(makeArchive(Path.Combine(appFolder, "served.exe"), subject));
            Assert.Equal("CannotDownloadArchive", run(download, false).Last());
            Assert.False(File.Exists(download));
        }
        // A download path whose folder does not exist also ends in CannotDownloadArchive.
        Assert.Equal("CannotDownloadArchive", run(Path.Combine(appFolder, "missing", "download.exe"), false).Last());
    }

    [Fact]
    public void CancelDuringDownloadOrPrerequisiteEndsInstallation()
    {
        serve(makeArchive(Path.Combine(appFolder, "served.exe"), TestData.TormeraSubject));
        Assert.Equal("Canceled", run(Path.Combine(appFolder, "download.exe"), false, InstallStep.DownloadSetupArchive).Last());
        string[] trace = run(makeArchive(Path.Combine(appFolder, App.SetupArchiveName), null), true, InstallStep.InstallVCx86);
        Assert.Equal("Canceled", trace.Last());
        // Cancelling inside InstallVCx86 ends the run before the next prerequisite step is traced.
        Assert.DoesNotContain(trace, line => line.StartsWith("InstallVCx64"));
    }
}
