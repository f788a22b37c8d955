/*
 * Checks how the setup reads its configuration and picks what to show and where to start.
 * ConfigFile is loaded, saved with a language and reloaded. ViewDependentData derives product
 * name, MSI name and default folder from a view, a generation and a partner flag. App chooses the
 * setup archive, whether to download it, and the UI language.
 */
using ManagedInterfaces;
using SoltaTix;
using SyvoRix;
using System;
using System.IO;
using Xunit;

public class SoltaTixTests : IDisposable
{
    readonly string folder = TestData.NewFolder();

    public void Dispose() => Directory.Delete(folder, true);

    [Fact]
    public void ConfigFileIsReadThenSavedAndReadBackWithTheLanguage()
    {
        string path = Path.Combine(folder, "SoltaTix.ini");
        // View is numeric here; 3 is read as Music, and the flags are set with 1.
        File.WriteAllLines(path, new[] { "[Setup]", "View=3", "PartnerId=p1", "AffiliateId=a1", "ProductVersion=2024.1", "License=L-1", "FreeForAccount=1", "UpdateInstallation=1" });
        ConfigFile config = ConfigFile.load(path);
        // Loading also makes the result the shared ConfigFile.Instance.
        Assert.Same(config, ConfigFile.Instance);
        Assert.Equal(TormeraViewType.Music, config.TormeraView);
        Assert.Equal("Music", config.ViewNameInIniFile);
        Assert.True(config.isTormeraOneProductOrSubproduct());
        Assert.True(config.IsFreeForAccount && config.IsUpdateInstallation && !config.IsVelmeDexPartner && !config.LoginAtActivationIsOptional);

        config.Language = "de";
        string saved = Path.Combine(folder, "Update", "SoltaTix.ini");
        // The test never creates the Update folder, so saving must create it for the reload to
        // work.
        config.saveConfigFile(saved);
        ConfigFile again = ConfigFile.load(saved);
        Assert.Equal(TormeraViewType.Music, again.TormeraView);
        Assert.Equal(new[] { "p1", "a1", "2024.1", "L-1", "de" }, new[] { again.PartnerId, again.AffiliateId, again.ProductVersion, again.License, again.Language });
        // The reloaded file shows no product activation dialog is needed, whereas the original was
        // only checked for the Velme and login flags.
        Assert.True(again.IsFreeForAccount && again.IsUpdateInstallation && !again.IsProductActivationDialogNeeded);

        // Lines with no [Setup] header and only \n line ends are still read, and View may be given
        // by name.
        File.WriteAllText(path, "View=TVRecorder\nVelmeDexPartner=1");
        config = ConfigFile.load(path);
        Assert.Equal(TormeraViewType.TVRecorder, config.TormeraView);
        Assert.True(config.IsVelmeDexPartner);
        Assert.False(config.isTormeraOneProductOrSubproduct());
        // A missing file loads without throwing and leaves the view Undefined.
        Assert.Equal(TormeraViewType.Undefined, ConfigFile.load(Path.Combine(folder, "missing.ini")).TormeraView);
    }

    [Fact]
    public void ViewDependentDataNamesProductMsiAndFolder()
    {
        string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        var one = new ViewDependentData(TormeraViewType.TormeraOne, "2024", false);
        Assert.Equal("Tormera One", one.ProductName);
        Assert.Equal("2024", one.ProductName_Part3);
        Assert.Equal("Setup_Tormera.msi", one.MsiFileName);
        Assert.Equal(Path.Combine(programFiles, "Tormera\\Tormera 2024"), one.DefaultInstallFolder);

        // The third argument switches the same view to the VelmeDex names, MSI and background
        // brush; the product name keeps its trailing space.
        var velmeDex = new ViewDependentData(TormeraViewType.TormeraOne, "2024", true);
        Assert.Equal("VelmeDex COPY Oceans XStream ", velmeDex.ProductName);
        Assert.Equal("Setup_VelmeDex.msi", velmeDex.MsiFileName);
        Assert.Equal("Brush_installWizard_main_bg_velmedexcopy", velmeDex.MainBrushResId);

        var play = new ViewDependentData(TormeraViewType.TormeraFreeware, "2024", false);
        // TormeraFreeware has an empty third name part and its own default folder without the
        // generation.
        Assert.Equal(new[] { "Tormera", "Play", "" }, new[] { play.ProductName_Part1, play.ProductName_Part2, play.ProductName_Part3 });
        Assert.Equal("Setup_TormeraPlay.msi", play.MsiFileName);
        Assert.Equal(Path.Combine(programFiles, "Tormera\\TormeraPlay"), play.DefaultInstallFolder);

        var edition = new ViewDependentData(TormeraViewType.TormeraOneEdition, "2024", false);
        Assert.Equal("Tormera One 2024 SE", edition.ProductName);
        Assert.Equal("Setup_TormeraOneEdition.msi", edition.MsiFileName);
    }

    [Fact]
    public void StartDecidesArchiveDownloadAndLanguage()
    {
        bool skipDownload;
        // Arguments true and false give the archive in the given folder with the download skipped.
        // Every other combination tested gives the temp-folder path and a download.
        Assert.Equal(Path.Combine(folder, App.SetupArchiveName), App.chooseSetupArchive(folder, true, false, out skipDownload));
        Assert.True(skipDownload);
        Assert.Equal(Path.Combine(Path.GetTempPath(), App.SetupArchiveName), App.chooseSetupArchive(folder, true, true, out skipDownload));
        Assert.False(skipDownload);
        Assert.Equal(Path.Combine(Path.GetTempPath(), App.SetupArchiveName), App.chooseSetupArchive(folder, false, false, out skipDownload));
        Assert.False(skipDownload);

        var app = new CiceApp(App.ProductGeneration, folder, "en");
        // A language the app knows is kept; "xx" falls back to "en".
        Assert.Equal("de", App.chooseLanguage(app, "de"));
        Assert.Equal("en", App.chooseLanguage(app, "xx"));
    }
}
