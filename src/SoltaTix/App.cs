using log4net;
using log4net.Config;
using SyvoRix;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;

namespace SoltaTix
{
    /// <summary>
    /// The start: the wizard (MainPage), then the installation (ProgressDialog driving InstallerSteps). With /silent
    /// on the command line it shows no window.
    /// </summary>
    public static class App
    {
        /// <summary>The product generation this setup installs.</summary>
        public const string ProductGeneration = "2024";
        /// <summary>The setup archive that may be bundled beside the exe.</summary>
        public const string SetupArchiveName = "SoltaTixArchive.exe";
        private static readonly ILog logger = LogManager.GetLogger("SoltaTix");

        /// <summary>
        /// The setup archive to extract, and whether the download is skipped: a bundled archive is used unless the user
        /// asked for a newer version; otherwise the archive is downloaded to the temp folder.
        /// </summary>
        public static string chooseSetupArchive(string appFolder, bool bundled, bool downloadNewerVersion, out bool skipDownload)
        {
            skipDownload = bundled && !downloadNewerVersion;
            return skipDownload ? Path.Combine(appFolder, SetupArchiveName) : Path.Combine(Path.GetTempPath(), SetupArchiveName);
        }

        /// <summary>The language of the last installation, else the system's, where the setup offers it; else English.</summary>
        public static string chooseLanguage(CiceApp iceApp, string configLanguage)
        {
            string systemLanguage = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
            var languages = iceApp.getLanguages();
            return languages.ContainsKey(configLanguage) ? configLanguage : languages.ContainsKey(systemLanguage) ? systemLanguage : "en";
        }

        [STAThread]
        public static int Main(string[] args)
        {
            string appFolder = AppDomain.CurrentDomain.BaseDirectory;
            XmlConfigurator.Configure(new FileInfo(Path.Combine(appFolder, "log4net.config")));
            ConfigFile configFile = ConfigFile.load(Path.Combine(appFolder, "SoltaTix.ini"));
            ViewDependentData.createInstance(configFile, ProductGeneration);
            var iceApp = new CiceApp(ProductGeneration, ViewDependentData.Instance.DefaultInstallFolder, "en");
            iceApp.setMainPageData(iceApp.getInstallDir(), chooseLanguage(iceApp, configFile.Language));
            bool silent = args.Any(arg => arg.Equals("/silent", StringComparison.OrdinalIgnoreCase));

            // The window icons are pack://application resources, which need the Application.
            var application = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            MainPage.ShowUpdateCheckBox = File.Exists(Path.Combine(appFolder, SetupArchiveName));
            MainPage mainPage;
            if (silent)
            {
                mainPage = new MainPage(iceApp);
            }
            else
            {
                do
                {
                    mainPage = new MainPage(iceApp);
                    if (mainPage.ShowDialog() != true)
                        return (int)ExitReason.Canceled;
                } while (mainPage.ReOpenDueToLanguageChange);
                if (!mainPage.canStartSetup())
                    return (int)ExitReason.Canceled;
            }
            configFile.Language = iceApp.getCurrentLanguage();

            bool skipDownload;
            string archivePath = chooseSetupArchive(appFolder, MainPage.ShowUpdateCheckBox, MainPage.DownloadNewerVersion, out skipDownload);
            var installerSteps = new InstallerSteps(iceApp, appFolder, archivePath, skipDownload, new InstallerLoggingAPI());
            var progressDialog = new ProgressDialog(mainPage, installerSteps, iceApp, !silent);
            if (silent)
                progressDialog.runInstallerStepSilently(installerSteps);
            else
                progressDialog.ShowDialog();
            installerSteps.cleanup();
            logger.InfoFormat("Setup ended: {0}", progressDialog.exitCode);
            return (int)progressDialog.exitCode;
        }
    }
}
