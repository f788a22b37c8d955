/*
 * Runs a timer-driven installer. Each onTimerTick call checks whether the current InstallStep has
 * finished, moves to the next step, starts it, and moves a progress percentage between that step's
 * bounds. The slow work runs elsewhere: the archive download on a Task, extraction and setup
 * programs through iceApp's process steps, and the player handshake on a named-pipe task. These
 * report back through volatile fields or lock-guarded values that the tick polls. After the MSI
 * step succeeds, the post-install work runs once before the player step. Every exit, whether
 * success or failure, goes through actionExitInstaller.
 */
using SyvoRix;
using log4net;
using log4net.Appender;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;



namespace SoltaTix
{
    public class InstallerSteps
    {

        public const int TIMER_TICK = 500; //in milliseconds
        /// <summary>
        /// Each tick without measured progress adds this fraction of the gap to the step's maximum.
        /// For example, at 40 with a maximum of 60 a tick adds 5*20/100 = 1. Once the gap drops
        /// below 20, integer division gives 0, so the bar holds there until the step ends.
        /// </summary>
        private const int increaseProgressAtTimerTick = 5; //is percentage; if at every TIMER_TICK current step is incomplete, increase with 5% the progress
        private CiceApp iceApp = null;
        /// <summary>
        /// Must be assigned before the first tick. It is invoked with the stopping reason from the
        /// tick, startCurrentStep, isStepFinished and cancelInstaller, and with Success once the
        /// player step is done.
        /// </summary>
        public Action<ExitReason> actionExitInstaller = null;  //action called when the installation must stop 
        private string sfxArchivePath = string.Empty;
        private bool skipDownloadArchiveStep = false;
        private ILoggingAPI loggingAPI = null;
        private ConfigFile configFile = ConfigFile.Instance;
        /// <summary>
        /// Guards currentStepInfo and currentStepAdditionalInfo. These are read through the public
        /// properties and written both by the timer tick and by the pipe-listener task.
        /// </summary>
        private readonly object locker = new object();
        private static readonly ILog logger = LogManager.GetLogger("SoltaTix");

        private string currentStepInfo = string.Empty;
        private string currentStepAdditionalInfo = string.Empty;
        /// <summary>
        /// True when a DEBUG_SoltaTixArchive folder exists under the app folder. That folder then
        /// becomes the extraction directory, download and extraction are skipped, and cleanup
        /// leaves the folder in place.
        /// </summary>
        private bool DEBUG_UseUnpackedFolder = false;
        private string extractSFXDir = string.Empty;
        /// <summary>
        /// Progress of the whole run. The current step grows it from currentStepMinPercentage
        /// toward currentStepMaxPercentage, and a finished step sets it straight to that maximum.
        /// </summary>
        public int CurrentProgressPercentage { get; private set; } = 0;
        private int currentStepMinPercentage = 0;
        private int currentStepMaxPercentage = 0;

        Dictionary<InstallStep, KeyValuePair<string, int>> stepDisplayTexts = new Dictionary<InstallStep, KeyValuePair<string, int>>(); //for each step, a pair with the text and its maximum percentage in progress; if no pair is found for a step, the current step display texts will be used
        /// <summary>
        /// Static, so every InstallerSteps instance shares one current step. It starts at Idle,
        /// which isStepFinished treats as already finished, so the first tick advances at once.
        /// </summary>
        public static InstallStep currentStep { get; private set; } = InstallStep.Idle;
        /// <summary>
        /// Read by both registry helpers. It decides whether a license is read from the shared
        /// product-type key and whether the TormeraOne view gets an InstallPath entry.
        /// </summary>
        public static bool useEllemexLicense = false;

        /// <summary>
        /// Fixes the extraction directory for the whole run: the DEBUG_SoltaTixArchive folder under
        /// appFolder when it exists, otherwise Tormera\TempSFX under the user's temp path.
        /// appFolder is concatenated as given, not path-combined.
        /// </summary>
        public InstallerSteps(CiceApp iceApp, string appFolder, string sfxArchivePath, bool skipDownloadArchiveStep, ILoggingAPI loggingAPI)
        {
            this.iceApp = iceApp;
            this.sfxArchivePath = sfxArchivePath;
            this.skipDownloadArchiveStep = skipDownloadArchiveStep;
            this.loggingAPI = loggingAPI;
            string path = appFolder + @"\DEBUG_SoltaTixArchive\";
            this.DEBUG_UseUnpackedFolder = Directory.Exists(path);
            this.extractSFXDir = DEBUG_UseUnpackedFolder ? path : Path.Combine(Path.GetTempPath(), @"Tormera\TempSFX");
        }

        /// <summary>
        /// Lock-guarded because startTormeraClientCommunication sets it from a background task with
        /// lines sent by the player, while the tick sets it from the step display texts.
        /// </summary>
        public string CurrentStepInfo
        {
            get
            {
                lock (this.locker)
                {
                    return this.currentStepInfo;
                }
            }

            private set
            {
                lock (this.locker)
                {
                    currentStepInfo = value;
                }
            }
        }

        /// <summary>
        /// Holds the download percentage text, such as "40%", while a download with a known length
        /// runs. Every tick with estimated growth empties it.
        /// </summary>
        public string CurrentStepAdditionalInfo
        {
            get
            {
                lock (this.locker)
                {
                    return this.currentStepAdditionalInfo;
                }
            }

            private set
            {
                lock (this.locker)
                {
                    currentStepAdditionalInfo = value;
                }
            }
        }


        /// <summary>
        /// Registers or replaces the display text and cumulative maximum percentage for a step. The
        /// entry is read only when the tick enters that step, so it must be set before then. A step
        /// with no entry keeps the previous text and bounds.
        /// </summary>
        public void setStepDisplayTextAndProgress(InstallStep step,
                                                  int maxPercentage,
                                                  string text)
        {
            stepDisplayTexts[step] = new KeyValuePair<string, int>(text, maxPercentage);
        }

        /// <summary>
        /// Moves the step machine forward by one poll. Returns false once an exit has been
        /// signalled, true otherwise. A finished step with a failing reason ends the run, except
        /// InstallDotNet: its failure only passes through the logging call, and the run goes on to
        /// the next step.
        /// </summary>
        public bool onTimerTick()
        {
            ExitReason exitReason = ExitReason.Success;
            if (isStepFinished(currentStep, ref exitReason))
            {
                InstallerLoggingAPI.onStepEnded(exitReason);
                if (exitReason!= ExitReason.Success && currentStep != InstallStep.InstallDotNet)
                {
                    actionExitInstaller(exitReason);
                    return false; //exit
                }

                // The post-MSI work (firewall, batch file, player launch, settings, registry) runs
                // here, once, right after the MSI step succeeds and before moving on to
                // StartTormeraPlayer.
                if (currentStep == InstallStep.RunTormeraMsi)
                {
                    runPostMSISteps();
                }
                else if (currentStep == InstallStep.StartTormeraPlayer)
                {
                    actionExitInstaller(ExitReason.Success);
                    return false; //exit
                }  

                // Jumping to the finished step's maximum discards any shortfall left by the
                // stalled estimated growth. The next step's minimum is then taken from this same
                // maximum.
                CurrentProgressPercentage = currentStepMaxPercentage;
                // Advancing relies on the declared order of InstallStep. The two checks below then
                // move past steps that must not run.
                currentStep++;

                // With the DEBUG_SoltaTixArchive folder present, both download and extraction are
                // skipped, because the files are already unpacked there. With
                // skipDownloadArchiveStep, only the download is skipped and the archive at
                // sfxArchivePath is extracted.
                if (currentStep == InstallStep.DownloadSetupArchive && (skipDownloadArchiveStep || DEBUG_UseUnpackedFolder))
                {
                    currentStep = DEBUG_UseUnpackedFolder ?  InstallStep.UpdateMsiFile :  InstallStep.ExtractSetupArchive;
                }

                // When DotNetVersion reports that our version is not needed, the .NET setup step
                // is skipped: no process starts, and isStepFinished never polls it.
                if (currentStep == InstallStep.InstallDotNet && !DotNetVersion.ShouldInstallOurDotNetVersion)
                {
                    currentStep++;
                }

                // Without an entry, the text, minimum and maximum stay those of the previous step.
                // Since progress was just set to that maximum, the bar stays still for the whole
                // step.
                if (stepDisplayTexts.ContainsKey(currentStep))
                {
                    CurrentStepInfo = stepDisplayTexts[currentStep].Key;
                    currentStepMinPercentage = currentStepMaxPercentage;
                    currentStepMaxPercentage = stepDisplayTexts[currentStep].Value;
                }

                //start current step
                InstallerLoggingAPI.logStepStarting();
                // For StartTormeraPlayer, startCurrentStep returns true even on failure, because
                // it has already called actionExitInstaller itself. That avoids a second exit here
                // with UnknownFailure.
                if (!startCurrentStep())
                {
                    InstallerLoggingAPI.logStepFailedToStart();
                    actionExitInstaller(ExitReason.UnknownFailure);
                    return false; //exit
                }
            }
            else
            {
                //increase progress bar 
                bool done = true;
                // Only the download has measured progress. When the response has no length, the
                // percentage stays at 111, above 100, and the step falls back to estimated growth.
                if (currentStep == InstallStep.DownloadSetupArchive)
                {
                    if (sfxArchive_DownloadedPercentage <= 100)
                    {
                        // Maps the downloaded percentage into the step's range. For example, with
                        // min 20 and max 60, 50% downloaded gives 20 + 50*40/100 = 40.
                        CurrentProgressPercentage = currentStepMinPercentage + sfxArchive_DownloadedPercentage * (currentStepMaxPercentage - currentStepMinPercentage) / 100;
                        CurrentStepAdditionalInfo = string.Format(@"{0}%", sfxArchive_DownloadedPercentage); //a value over 100 means that we don't have downloading info
                        done = false;
                    }
                }

                if (done) //have normal progress bar growth : suppose it is finished after to maxPercentage
                {
                    CurrentProgressPercentage += increaseProgressAtTimerTick * (currentStepMaxPercentage - CurrentProgressPercentage) / 100;
                    CurrentStepAdditionalInfo = string.Empty;
                }
            }

            return true;
        }

        /// <summary>
        /// Guards sfxArchiveDownloadEnded, which the download task sets at its end and the tick
        /// reads. Null means the download is still running.
        /// </summary>
        private object sfxArchive_Synch = new object();
        private volatile byte sfxArchive_DownloadedPercentage = 111; //if greater than 100 as in our case, then we don't show percentage
        private ExitReason? sfxArchiveDownloadEnded = null;
        /// <summary>
        /// Cancelled only by cancelInstaller during the download step. It is never replaced, so its
        /// token covers the single download this instance starts.
        /// </summary>
        private CancellationTokenSource downloadTokenSource = new CancellationTokenSource();

        /// <summary>
        /// Streams url into filePath in 4 KB chunks. When Content-Length is known, it updates
        /// sfxArchive_DownloadedPercentage; for example, 2048 of 8192 bytes gives 25. Every
        /// exception, including a cancellation thrown by ReadAsync, is only reported through
        /// loggingAPI. The caller therefore judges the outcome by the file on disk, not by this
        /// method.
        /// </summary>
        public async Task downloadArchive(string url,
                                          string filePath,
                                          CancellationToken token)
        {
            try
            {
                // Create the archive for writing; a file left by an earlier run is emptied first
                // FileStream is IDispossable
                using (var archive = File.Create(filePath))
                {
                    using (var client = new HttpClient())
                    {
                        // ResponseHeadersRead  says stop after receiving the headers (rather than downloading all the file)
                        using (var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
                        {
                            // If we have the content length, use it to show percentage progress
                            // otherwise no percentage is shown (sfxArchive_DownloadedPercentage stays > 100)
                            var totalSize = response.Content.Headers.ContentLength ?? -1;

                            using (var stream = await response.Content.ReadAsStreamAsync())
                            {
                                long totalRead = 0;
                                int read;

                                // read in chunks of 4KB
                                byte[] buffer = new byte[4096];
                                // Cancellation ends the transfer either here, between chunks, or
                                // by ReadAsync throwing. In both cases the partial file stays on
                                // disk for the caller to reject.
                                while (!token.IsCancellationRequested)
                                {
                                    read = await stream.ReadAsync(buffer, 0, buffer.Length, token);

                                    if (read == 0)
                                    {
                                        break;
                                    }

                                    archive.Write(buffer, 0, read);
                                    totalRead += read;

                                    // Only show percentage if we have a total size
                                    // The total size comes from the headers, so it is optional
                                    if (totalSize > 0)
                                        this.sfxArchive_DownloadedPercentage = (byte)Math.Min(100, (100 * totalRead / totalSize));                                                            
                                }                               
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                loggingAPI.reportError("Archive download error " + ex.Message);               
            }
        }


        /// <summary>
        /// Runs on the Task started by startCurrentStep and sets sfxArchiveDownloadEnded once,
        /// after the download returns; isStepFinished polls that field. A file that exists but was
        /// cancelled, or fails iceApp.verifyEmbeddedSignature against the expected subject, is
        /// deleted and reported as CannotDownloadArchive.
        /// </summary>
        private async Task downloadAndCheckArchive(string url,
                                                   string filePath,
                                                   CancellationToken token)
        {
                await downloadArchive(url, filePath, token);
                // Without an archive file (it could not even be created) the step ends as a failed download.
                ExitReason ret = ExitReason.CannotDownloadArchive;
                if (File.Exists(filePath))
                {
                    ret = ExitReason.Success;
                    string RS_SIGNATURE_RDN_TYPE = @"C=DE, S=Example State, L=Example City, O=Tormera AG, OU=Digital ID Class 3 - Microsoft Software Validation v2, CN=Tormera AG";
                    if (token.IsCancellationRequested || !iceApp.verifyEmbeddedSignature(filePath, RS_SIGNATURE_RDN_TYPE))
                    {                       
                        ret = ExitReason.CannotDownloadArchive;
                        try
                        {
                            // A failed delete is ignored; the result stays CannotDownloadArchive
                            // either way.
                            File.Delete(filePath);
                        }
                        catch (Exception) { }
                    }
                }

                lock (sfxArchive_Synch)
                {
                    sfxArchiveDownloadEnded = ret;
                }
        }



        /// <summary>
        /// Starts the work for currentStep and returns whether it started; false makes the tick
        /// exit with UnknownFailure. Background steps return as soon as their task or process is
        /// launched, and isStepFinished later reports when they end. UpdateMsiFile does all its
        /// work here. Idle and unlisted steps return false.
        /// </summary>
        private bool startCurrentStep()
        {
            switch (currentStep)
            {
                case InstallStep.DownloadSetupArchive:
                    {
                        var url = string.Format(@"http://mirror.downloads.example/retail/?productid=1&view={0}&partnerid={1}&package={2}&affiliate={3}&regtype=0&version={4}&installer=sfx&downloadTry=1",
                                                (int)configFile.TormeraView,
                                                configFile.PartnerId,
                                                iceApp.getProductGeneration(),
                                                configFile.AffiliateId, 
                                                configFile.ProductVersion);

                        // Not awaited. Completion is seen only through sfxArchiveDownloadEnded.
                        Task.Run(() => downloadAndCheckArchive(url,
                                                                sfxArchivePath,
                                                                this.downloadTokenSource.Token));
                        return true;
                    }

                case InstallStep.ExtractSetupArchive:
                    {
                        // Wiping and recreating the directory keeps files from an earlier run out
                        // of this extraction. In debug mode the tick jumps past this step, so the
                        // debug folder is never wiped.
                        if (Directory.Exists(extractSFXDir))
                        {
                            Directory.Delete(extractSFXDir, true);
                        }
                        Directory.CreateDirectory(extractSFXDir);

                        logger.Info("STEP unpack setup archive");
                        // The archive runs with -d"<dir>" -s arguments, and completion is polled
                        // through isProcessThreadStepFinished.
                        return iceApp.launchProcess(sfxArchivePath, string.Format(@"-d""{0}"" -s", extractSFXDir), false);
                    }

                case InstallStep.UpdateMsiFile:
                    {
                        // A missing MSI fails the step, and the tick then ends the run with
                        // UnknownFailure.
                        string msiPath = Path.Combine(extractSFXDir, ViewDependentData.Instance.MsiFileName);
                        if (!File.Exists(msiPath))
                        {
                            logger.ErrorFormat("Cannot find .msi file : [{0}]", msiPath);
                            return false;
                        }

                        logger.Info("STEP update MSI file" + msiPath);

                        // Kept in a field because runAddFirewallExceptions reads its
                        // appDataChildFolderName after the MSI step.
                        dataFromMSI = iceApp.updateProductPropertiesFromMsi(msiPath);
                        if (!string.IsNullOrEmpty(dataFromMSI.versionFromMsi))
                        {
                            // For example, a versionFromMsi of "24.1.0" becomes "2024.1.0".
                            configFile.ProductVersion = "20" + dataFromMSI.versionFromMsi;
                        }

                        //AppDataFolderName, RegistryKeyName must match with what the MSI will write at install !
                        string importFromOlder = configFile.isTormeraOneProductOrSubproduct() ? "true" : "false";
                        // Lines end in CRLF. ImportFromOlderTormera is "true" only when
                        // isTormeraOneProductOrSubproduct holds.
                        string productPathsContent = "[Paths]" + "\r\n" +
                                                        @"AppDataFolderName=" + dataFromMSI.appDataFolderFromMsi + "\r\n" +
                                                        @"RegistryKeyName=" + dataFromMSI.regKeyNameFromMsi + "\r\n" +
                                                        @"ImportFromOlderTormera=" + importFromOlder + "\r\n";

                        string productPathsFilePath = Path.Combine(extractSFXDir, @"AppData\ProductPaths.ini");
                        // A write failure is reported but does not fail the step.
                        try
                        {
                            File.WriteAllText(productPathsFilePath, productPathsContent);
                        }
                        catch(Exception e)
                        {
                            loggingAPI.reportError(@"Failed to write ProductPaths.ini ('" + extractSFXDir + @"'), ex=" + e.Message);
                        }

                        //change log folder names
                        try
                        {
                            var logFolderConfigFiles = Directory.GetFiles(Path.Combine(extractSFXDir, @"AppData\LogConfig"), "*.xml", SearchOption.TopDirectoryOnly);                           
                            foreach (var logFolderConfigFile in logFolderConfigFiles)
                            {
                                // Replaces the fixed folder text in each top-level LogConfig XML
                                // with the MSI's app-data folder, so log paths match the name
                                // written to ProductPaths.ini. A missing LogConfig folder lands in
                                // the catch and is only reported.
                                File.WriteAllText(logFolderConfigFile, File.ReadAllText(logFolderConfigFile).Replace( @"Tormera\Tormera 2099", dataFromMSI.appDataFolderFromMsi));
                            }
                        }
                        catch(Exception e)
                        {
                            loggingAPI.reportError(@"Failed to update log folders inside LogConfig files, ex=" + e.Message);
                        }

                        return true;
                    }
                case InstallStep.InstallDotNet:
                    {
                        logger.Info("Started installing .NET");
                        // Only the .NET installer is launched with the third argument true. The
                        // tick tolerates its failure.
                        return iceApp.launchProcess(Path.Combine(extractSFXDir, @"dotNet_setup.exe"), "/q /norestart", true);
                    }
                case InstallStep.InstallVCx86:
                    {
                        logger.Info("Started installing VC redistributable x86");
                        return iceApp.launchProcess(Path.Combine(extractSFXDir, @"VC_redist.x86.exe"), "/q /norestart  /install", false);
                    }


                case InstallStep.InstallVCx64:
                    {
                        logger.Info("Started installing VC redistributable x64");
                        return iceApp.launchProcess(Path.Combine(extractSFXDir, @"VC_redist.x64.exe"), "/q /norestart  /install", false);
                    }

                case InstallStep.RunTormeraMsi:
                    {
                        // Failure of this step maps to InstallationDenied in isStepFinished.
                        // Success makes the tick call runPostMSISteps before entering the player
                        // step.
                        return iceApp.step_LaunchPCInstallation(
                            Path.Combine(extractSFXDir, ViewDependentData.Instance.MsiFileName));
                    }

                case InstallStep.StartTormeraPlayer:
                    {
                        if (!File.Exists(getTormeraExePath()))
                        {
                            loggingAPI.reportError("Cannot find Tormera.exe (maybe is quarantined?)");
                            actionExitInstaller(ExitReason.CannotStartTormera);
                            return true;
                        }
                        else if (!iceApp.startTormeraApp())
                        {
                            actionExitInstaller(ExitReason.CannotStartTormera);
                            return true;
                        }
                        else
                        {
                            // Once the app starts, the pipe listener is started, and the step then
                            // waits in isStepFinished until tormeraIsReady is set.
                            startTormeraClientCommunication();
                            return true;
                        }
                    }
                default:
                    return false;
            }

        }

        /// <summary>
        /// Path of the player executable under iceApp's install directory. It is used for the
        /// existence check and as the quoted firewall-script argument.
        /// </summary>
        private string getTormeraExePath()
        {
            return Path.Combine(iceApp.getInstallDir(), @"Tormera.exe");
        }

        /// <summary>
        /// Set by the pipe task after READY, a closed pipe or an IOException, and polled by
        /// isStepFinished. Volatile so the tick thread sees the write.
        /// </summary>
        private volatile bool tormeraIsReady = false;

        /// <summary>
        /// Polls the given step without blocking and returns true, with exitReason filled in, when
        /// the step is over. Idle and UpdateMsiFile finish at once because they leave no background
        /// work.
        /// </summary>
        private bool isStepFinished(InstallStep step, ref ExitReason exitReason)
        {
            switch (step)
            {
                case InstallStep.Idle:
                case InstallStep.UpdateMsiFile:
                    {
                        exitReason = ExitReason.Success;
                        return true;
                    }
                case InstallStep.DownloadSetupArchive:
                    {
                        lock (sfxArchive_Synch)
                        {
                            if (sfxArchiveDownloadEnded != null)
                            {
                                exitReason = sfxArchiveDownloadEnded.Value;
                                return true;
                            }
                        }
                        return false;
                    }
                case InstallStep.ExtractSetupArchive:
                case InstallStep.InstallDotNet:
                case InstallStep.InstallVCx86:
                case InstallStep.InstallVCx64:
                case InstallStep.RunTormeraMsi:
                    {
                        bool success = false;

                        // The five process-backed steps are polled through iceApp. A failed MSI
                        // run maps to InstallationDenied; any other failure maps to
                        // UnknownFailure.
                        if (iceApp.isProcessThreadStepFinished(step, ref success))
                        {
                            if (success)
                                exitReason = ExitReason.Success;
                            else
                                exitReason = currentStep == InstallStep.RunTormeraMsi ?  ExitReason.InstallationDenied : ExitReason.UnknownFailure;
                            return true;
                        }
                        return false;
                    }
                case InstallStep.StartTormeraPlayer:
                    {
                        if (iceApp.isTormeraAlive())
                        {
                            exitReason = ExitReason.Success;
                            // The player step finishes only after the pipe listener sets
                            // tormeraIsReady, not merely when the process is alive.
                            return this.tormeraIsReady;
                        }
                        else
                        {
                            // The exit is signalled here with TormeraCrashed. Returning false
                            // keeps onTimerTick from also handling it as a finished step.
                            actionExitInstaller(ExitReason.TormeraCrashed);
                            return false; //don't exit this way - we send the proper ExitReason
                        }
                    }

                default:
                    return false;
            }
        }
        /// <summary>
        /// Returns null unless useEllemexLicense is set and the key holds a string value under that
        /// name. A missing key, a missing or non-string value, or an exception also gives null,
        /// which writeSoltaTixSettingsInRegistry treats as no license.
        /// </summary>
        private string readEllemexLicenseKeyFromRegistry()
        {
            string ellemexLicense = null;

            if (useEllemexLicense)
            {
                try
                {
                    // Uses the 32-bit registry view, so on 64-bit Windows the key is read from the
                    // WOW6432Node side of HKLM.
                    using (RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey(@"SOFTWARE\Ellemex\Shared\ProductType", true))
                    {
                        ellemexLicense = key?.GetValue("Tormera2022_80009") as string;
                    }
                }
                catch (Exception e)
                {
                    logger.ErrorFormat("Cannot read the license from Ellemex registry path (ex={0})", e.Message);
                }
            }
            return ellemexLicense;
        }

        /// <summary>
        /// Writes the install directory into an existing HKLM key; the key is never created.
        /// MusicRecorder always gets the entry, while TormeraOne gets it only when
        /// useEllemexLicense is set.
        /// </summary>
        private void writeInstallPathInRegistryForEllemex()
        {
            string generation = iceApp.getProductGeneration();
            string ellemexKeyPath = null;

            // Views other than these two leave ellemexKeyPath null, and nothing is written.
            switch (configFile.TormeraView)
            {
                case ManagedInterfaces.TormeraViewType.TormeraOne:
                    {
                        if(useEllemexLicense)
                            ellemexKeyPath = (@"Software\Tormera\Tormera_" + generation + @"\Common");
                        break;
                    }
                case ManagedInterfaces.TormeraViewType.MusicRecorder:
                    {
                        ellemexKeyPath = (@"Software\Tormera\MusicRecorder_" + generation + @"\Common");
                        break;
                    }
            }

            if (ellemexKeyPath != null)
            {
                try
                {
                    // Same 32-bit view as the license read. SetValue stores the install directory
                    // as a string value.
                    using (RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey(ellemexKeyPath, true))
                    {
                        if (key != null)
                        {
                            key.SetValue(@"InstallPath", this.iceApp.getInstallDir());
                        }
                    }
                }
                catch (Exception e)
                {
                    logger.ErrorFormat("Cannot write the InstallPath for Ellemex in registry path {0} (ex={1})", ellemexKeyPath, e.Message);
                }
            }
        }


        /// <summary>
        /// Root key under HKLM whose write access is widened for everyone in runPostMSISteps.
        /// </summary>
        public const string _RSRegistryBaseFolder = @"Software\Tormera";

        /// <summary>
        /// Called once from the tick right after RunTormeraMsi succeeds. The firewall script and
        /// the batch file are started without waiting, then the player is launched and the config
        /// is saved into the install's Update folder. The registry work comes last, and the
        /// settings are written after write access on the base key is widened.
        /// </summary>
        private void runPostMSISteps()
        {
            runAddFirewallExceptions();
            runPostMsiBatchFile();
            iceApp.launchTormeraPlayer();

            //add to the Update folder so that the next update will be able to know from what language teh user installed with
            {
                string setupFilePath = System.IO.Path.Combine(iceApp.getInstallDir(), @"Update\SoltaTix.ini");
                ConfigFile.Instance.saveConfigFile(setupFilePath);
            }

            writeInstallPathInRegistryForEllemex();
            RSRegistryKeyFixer.applyWriteAccessForEveryoneinHklm(_RSRegistryBaseFolder);
            writeSoltaTixSettingsInRegistry();
        }

        /// <summary>
        /// Builds a comma-separated Key=Value list; optional keys are added only when set. A
        /// license read from the Ellemex registry takes precedence over configFile.License and
        /// always adds LoginAtActivationIsOptional=1.
        /// </summary>
        private void writeSoltaTixSettingsInRegistry()
        {
            string ellemexLicense = readEllemexLicenseKeyFromRegistry();

            // For example, language en, view 1, AffiliateID A7 and no other options give
            // "Language=en,InstalledTormeraView=1,AffiliateID=A7".
            string settings = "Language=" + iceApp.getCurrentLanguage();  
            
            if (configFile.TormeraView != ManagedInterfaces.TormeraViewType.Undefined)
                settings += String.Format(@",InstalledTormeraView={0}", (int)configFile.TormeraView);
            if (!string.IsNullOrEmpty(configFile.AffiliateId))
                settings += @",AffiliateID=" + configFile.AffiliateId;
            if (!string.IsNullOrEmpty(configFile.PartnerId))
                settings += @",PartnerID=" + configFile.PartnerId;
            if (configFile.IsFreeForAccount)
                settings += @",FreeForAccount=1";
            if (configFile.IsProductActivationDialogNeeded)
                settings += @",ProductActivationDialogNeeded=1";
            if (configFile.AskNameAtProductActivation)
                settings += @",AskNameAtProductActivation=1";			

            if (string.IsNullOrEmpty(ellemexLicense))
            {
                if (configFile.LoginAtActivationIsOptional)
                    settings += @",LoginAtActivationIsOptional=1";                
                if (!string.IsNullOrEmpty(configFile.License))
                    settings += @",InstallerLicense=" + configFile.License;
            }
            else
            {
                settings += @",InstallerLicense=" + ellemexLicense + @",LoginAtActivationIsOptional=1";
            }            
                      
            iceApp.writeSoltaTixSettingsInRegistry(settings);
        }

        private void runAddFirewallExceptions()
        {
            // Spaces become underscores so the name stays one argument to the script; the exe path
            // is quoted for the same reason. The script is started and not awaited.
            string netshName = dataFromMSI.appDataChildFolderName.Replace(' ', '_');

            var netshProcess = new Process();
            netshProcess.StartInfo.UseShellExecute = false;
            netshProcess.StartInfo.RedirectStandardOutput = true;
            // No directory is given, so the file is found by the normal Windows executable search
            // rather than by a fixed path.
            netshProcess.StartInfo.FileName = @"mynetsh.bat";
            netshProcess.StartInfo.Arguments=  netshName + @" """ + getTormeraExePath() + @"""";
            netshProcess.StartInfo.CreateNoWindow = true;
            netshProcess.Start();
        }

        private void runPostMsiBatchFile()
        {
            string post_msi_batchPath = Path.Combine(iceApp.getInstallDir(), @"post_msi.bat");
            // The batch file is optional; when it exists, it is started without waiting. Its output
            // is read and dropped, so a full pipe never blocks it.
            if (File.Exists(post_msi_batchPath))
            {
                var batchProcess = new Process();

                batchProcess.StartInfo.UseShellExecute = false;
                batchProcess.StartInfo.RedirectStandardOutput = true;
                batchProcess.StartInfo.FileName = post_msi_batchPath;
                batchProcess.StartInfo.CreateNoWindow = true;
                batchProcess.Start();
                batchProcess.BeginOutputReadLine();
            }
        }

        /// <summary>
        /// Cancel is refused while the MSI or player step runs, since cancelInstaller has no branch
        /// for either.
        /// </summary>
        public bool IsCancelEnabled
        {
            get
            {
                return (currentStep != InstallStep.RunTormeraMsi && currentStep != InstallStep.StartTormeraPlayer);
            }
        }

        /// <summary>
        /// Stops the running background work and exits with Canceled. The download is stopped
        /// through downloadTokenSource and the process steps through iceApp.stopProcessThreadStep.
        /// Any other step, such as Idle or UpdateMsiFile, returns without signalling an exit.
        /// </summary>
        public void cancelInstaller()
        {
            switch (currentStep)
            {
                case InstallStep.DownloadSetupArchive:
                    {
                        this.downloadTokenSource.Cancel();
                        break;
                    }
                case InstallStep.ExtractSetupArchive:
                case InstallStep.InstallDotNet:
                case InstallStep.InstallVCx86:
                case InstallStep.InstallVCx64:
                    {
                        iceApp.stopProcessThreadStep(currentStep);
                        break;
                    }
                default:
                    {
                        return; //do nothing
                    }
            }
            // Signalled right away, without waiting for the download task or the process to wind
            // down.
            actionExitInstaller(ExitReason.Canceled);
        }


        private bool canceledUnpacking = false;
        private SyvoRix.DataFromMSI dataFromMSI = null;

        /// <summary>
        /// Removes the temporary extraction directory after the run; the debug folder is never
        /// removed. A failed delete is only logged.
        /// </summary>
        public void cleanup()
        {
            if (!DEBUG_UseUnpackedFolder && Directory.Exists(this.extractSFXDir))
            {
                if (canceledUnpacking)
                {
                    return; //7zr.exe still use the folder: we won't be able to remove it. Just let it be ...
                }
                else
                {
                    try
                    {
                        Directory.Delete(this.extractSFXDir, true);
                    }
                    catch (Exception ex)
                    {
                        logger.ErrorFormat("Error cleaning up the extract folder {0}, ex='{1}' ", this.extractSFXDir, ex.Message);
                    }
                }
            }
        }
        
        /// <summary>
        /// Starts a background task that serves one named-pipe connection from the launched player,
        /// granting read/write to the well-known World SID. Each non-blank line the player sends
        /// becomes CurrentStepInfo until READY arrives or the stream ends. Then tormeraIsReady is
        /// set, which lets the StartTormeraPlayer step finish.
        /// </summary>
        public void startTormeraClientCommunication()
        {
            const string PipeName = @"SoltaTixNamedPipe";
            Task.Factory.StartNew(() =>
            {
                var newPipeSecurity = new PipeSecurity();
                SecurityIdentifier everyone = new SecurityIdentifier(WellKnownSidType.WorldSid, null);

                // The SID is turned into an account name for the access rule, so the rule does not
                // depend on the localized group name.
                IdentityReference identity = everyone.Translate(typeof(NTAccount));
                newPipeSecurity.SetAccessRule(new PipeAccessRule(identity, PipeAccessRights.ReadWrite, AccessControlType.Allow));
                // Allows one server instance in message mode, with 1024-byte in and out buffers.
                using (NamedPipeServerStream pipeServer =
                                new NamedPipeServerStream(PipeName, PipeDirection.InOut,
                                    1, PipeTransmissionMode.Message, PipeOptions.WriteThrough,
                                    1024, 1024, newPipeSecurity))
                {
                    try
                    {
                        // Blocks the task until a client connects. If none ever does,
                        // tormeraIsReady stays false, and the step keeps waiting for as long as
                        // the process is alive.
                        pipeServer.WaitForConnection();

                        // Our file is Line Feed-delimited
                        using (StreamReader sr = new StreamReader(pipeServer))
                        {

                            while (true)
                            {
                                // Here we block until a line feed
                                string line = sr.ReadLine();
                                if (line == null) //has been closed by Tormera
                                {
                                    logger.Info("Tormera closed the pipe, will close myself.");
                                    break;
                                }
                                if (line == @"READY")
                                {
                                    logger.Info("Tormera said it is READY, will close myself.");
                                    break;
                                }
                                // Blank lines are skipped so they do not clear the shown text.
                                if (!string.IsNullOrWhiteSpace(line))
                                {
                                    CurrentStepInfo = line;
                                }						
                            }
                        }
                    }
                    catch (IOException ioe)
                    {
                        logger.Error("Error communicating with Tormera: " + ioe.Message);
                    }

                    // Reached after READY, after the player closes the pipe and after an
                    // IOException, so any of these lets the player step finish with Success.
                    this.tormeraIsReady = true;
                }
            }
            );
        }
        

    }
}
