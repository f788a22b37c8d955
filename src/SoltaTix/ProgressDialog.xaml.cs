/*
 * Shows install progress and drives an InstallerSteps sequence in one of two modes. In the
 * windowed mode the Loaded handler centers the dialog and queues startInstallation. A
 * DispatcherTimer then calls onTimerTick and mirrors step text, percentage and cancel state to the
 * UI until the steps call exitSetup through actionExitInstaller. In the silent mode
 * runInstallerStepSilently polls on the calling thread, writes progress to the registry and stops
 * when exitSilentInstaller clears its flag. Both modes record the outcome in exitCode for the
 * caller.
 */
using SyvoRix;
using log4net;
using Microsoft.Win32;
using System;
using System.Threading;
using System.Windows;

namespace SoltaTix
{
    /// <summary>
    /// Interaction logic for ProgressDialog.xaml
    /// </summary>
    public partial class ProgressDialog : Window
    {
        /// <summary>
        /// Stays Success unless an exit callback sets another reason.
        /// </summary>
        public ExitReason exitCode { get; private set; } = ExitReason.Success;
        private SyvoRix.CiceApp iceApp;

        public ProgressDialog(Window mainPage, InstallerSteps installerSteps, CiceApp iceApp, bool mainPageWasVisible)
        {
            InitializeComponent();

            this.installerSteps = installerSteps;
            this.mainPage = mainPage;
            this.mainPageWasVisible = mainPageWasVisible;
            this.iceApp = iceApp;

            this.Title = mainPage.Title;
            this.Icon = mainPage.Icon;

            if (mainPageWasVisible)
            {
                // Manual placement; the real position is computed in ProgressDialog_Loaded once
                // the dialog's size is known.
                this.WindowStartupLocation = WindowStartupLocation.Manual;
            }
            else
            {
                this.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }
            // A left-button drag anywhere on the window moves it.
            this.MouseDown += (sender, args) => { if (args.ChangedButton == System.Windows.Input.MouseButton.Left) DragMove(); };
            this.Loaded += ProgressDialog_Loaded;

            if (Resources.Contains(ViewDependentData.Instance.ProgressBgBrushResId))
            {
                installProgress_mainPanel.Background = (Resources[ViewDependentData.Instance.ProgressBgBrushResId] as System.Windows.Media.ImageBrush);
            }

            textAppName_1.Text = ViewDependentData.Instance.ProductName_Part1;
            textAppName_2.Text = ViewDependentData.Instance.ProductName_Part2;
            textAppName_3.Text = ViewDependentData.Instance.ProductName_Part3;


            var productNameBrushResId = ViewDependentData.Instance.ProductName_2_BrushResId;
            if (String.IsNullOrEmpty(productNameBrushResId))
                productNameBrushResId = "Brush_installWizard_body_content_foreground";
            if (Resources.Contains(productNameBrushResId))
                textAppName_2.Foreground = Resources[productNameBrushResId] as System.Windows.Media.Brush;

            textBlockProgressStep.Text = string.Empty;

            // Assigns each step a percentage and a display text, rising from 20 for the download
            // to 100 for starting the player; both VC steps share one text.
            installerSteps.setStepDisplayTextAndProgress(InstallStep.DownloadSetupArchive, 20, getStringResource("String_ProgressStep_DownloadSetupArchive"));
            installerSteps.setStepDisplayTextAndProgress(InstallStep.ExtractSetupArchive, 30, getStringResource("String_ProgressStep_UnpackSetupArchive"));
            installerSteps.setStepDisplayTextAndProgress(InstallStep.UpdateMsiFile, 33, getStringResource("String_ProgressStep_UpdatePropertiesFromMsi"));
            installerSteps.setStepDisplayTextAndProgress(InstallStep.InstallDotNet, 40, getStringResource("String_ProgressStep_InstallDotNet"));
            installerSteps.setStepDisplayTextAndProgress(InstallStep.InstallVCx86, 42, getStringResource("String_ProgressStep_InstallVCRedist"));
            installerSteps.setStepDisplayTextAndProgress(InstallStep.InstallVCx64, 45, getStringResource("String_ProgressStep_InstallVCRedist"));
            installerSteps.setStepDisplayTextAndProgress(InstallStep.RunTormeraMsi, 85, getStringResource("String_ProgressStep_RunMSI"));
            installerSteps.setStepDisplayTextAndProgress(InstallStep.StartTormeraPlayer, 100, getStringResource("String_ProgressStep_StartTormera"));
        }

        public string getStringResource(string key)
        {
            return this.Resources.Contains(key) ? (this.Resources[key] as String) : key;
        }
        private void ProgressDialog_Loaded(object sender, RoutedEventArgs e)
        {
            if (mainPageWasVisible)
            {
                // Centers the dialog over the main page using ActualWidth and ActualHeight, which
                // are set only after layout. A 600-wide page at Left 100 with a 400-wide dialog
                // gives Left 200.
                this.Left = mainPage.Left + ((mainPage.Width - this.ActualWidth) / 2);
                this.Top = mainPage.Top + ((mainPage.Height - this.ActualHeight) / 2);
            }

            //we have to call startInstallation or runInstallerStepSilently only after dialog window is shown!
            // -> otherwise msi dialog boxes (e.g. insert CD-ROM) will not appear
            this.Dispatcher.BeginInvoke((Action)(() =>
            {
                startInstallation();
            }), null);
        }


        private Window mainPage = null;
        private InstallerSteps installerSteps = null;
        private bool mainPageWasVisible = false;
        /// <summary>
        /// Volatile, so the polling loop re-reads it after exitSilentInstaller clears it, even when
        /// that happens on another thread.
        /// </summary>
        private volatile bool silentInstallerIsRunning = true;

        /// <summary>
        /// This blocks the calling thread until the steps call actionExitInstaller; progress is
        /// polled every TIMER_TICK ms and mirrored to the current user's registry key.
        /// </summary>
        public void runInstallerStepSilently(InstallerSteps installerSteps)
        {
            // Opened writable; if the key does not exist it is null and every registry write below
            // is skipped.
            var key = Registry.CurrentUser.OpenSubKey(@"Software\Tormera", true);
            installerSteps.actionExitInstaller = exitSilentInstaller;
            while (silentInstallerIsRunning)
            {
                // Registry values change only on ticks where onTimerTick reports true, and a
                // percentage of 45 is stored as "45%". Write errors are swallowed so the loop
                // keeps running.
                if (installerSteps.onTimerTick())
                {
                    try
                    {
                        key?.SetValue("SilentInstaller_CurrentStepInfo", installerSteps.CurrentStepInfo + " " + installerSteps.CurrentStepAdditionalInfo);
                        key?.SetValue("SilentInstaller_Percentage", String.Format("{0}%", installerSteps.CurrentProgressPercentage));
                    }
                    catch (Exception)
                    {
                        //ignore
                    }
                }
                // Sleeps one tick between polls; the loop ends on the first check after the flag
                // clears.
                Thread.Sleep(InstallerSteps.TIMER_TICK);
            }
            key?.Close();
        }
        private void exitSilentInstaller(ExitReason reason)
        {
            exitCode = reason;
            silentInstallerIsRunning = false;
        }

        private void startInstallation()
        {
            // Points the steps' exit callback at exitSetup, the windowed counterpart of
            // exitSilentInstaller.
            installerSteps.actionExitInstaller = exitSetup;

            progressBar.Value = 0;
            // Ticks run on the dispatcher thread, so the handler can touch controls directly.
            timer.Interval = TimeSpan.FromMilliseconds(InstallerSteps.TIMER_TICK);
            timer.Tick += Timer_Tick;
            timer.Start();
        }

        private System.Windows.Threading.DispatcherTimer timer = new System.Windows.Threading.DispatcherTimer();

        private bool timeTickInProgress = false;

        private void Timer_Tick(object sender, EventArgs e)
        {
            // Skips a tick that arrives while a previous one has not returned, so onTimerTick is
            // not entered twice.
            if (timeTickInProgress)
                return;

            timeTickInProgress = true;

            if (installerSteps.onTimerTick())
            {
                // Additional info is appended after a space only when it is present.
                if (string.IsNullOrEmpty(installerSteps.CurrentStepAdditionalInfo))
                    textBlockProgressStep.Text = installerSteps.CurrentStepInfo;
                else
                    textBlockProgressStep.Text = installerSteps.CurrentStepInfo + " " + installerSteps.CurrentStepAdditionalInfo;

                progressBar.Value = installerSteps.CurrentProgressPercentage;
                // Re-evaluated on every reported tick, so it can re-enable a button that
                // cancelButton_Click disabled.
                buttonCancel.IsEnabled = installerSteps.IsCancelEnabled;
            }

            timeTickInProgress = false;
        }

        private void cancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Disabled first, so a second click cannot request a cancel again before the next
            // tick.
            buttonCancel.IsEnabled = false;
            installerSteps.cancelInstaller();
        }

        private void exitSetup(ExitReason reason)
        {
            // Stops polling before any message box, so no tick runs while one is open.
            timer.Stop();
            exitCode = reason;
            switch (reason)
            {
                case ExitReason.CannotDownloadArchive:
                    MessageBox.Show(getStringResource("ErrorMessage_InstallerDownloadFailed"), this.Title, MessageBoxButton.OK, MessageBoxImage.Error);
                    break;

                case ExitReason.UnknownFailure:
                    MessageBox.Show(getStringResource("ErrorMessage_InstallationFailed"), this.Title, MessageBoxButton.OK, MessageBoxImage.Error);
                    break;

                case ExitReason.MSIError:
                    new InstallationFailed(this, ConfigFile.Instance.IsUpdateInstallation, iceApp.getCurrentLanguage()).ShowDialog();
                    break;

                // These reasons, and any reason not listed such as Success, show no message.
                case ExitReason.CannotStartTormera:
                case ExitReason.TormeraCrashed:
                    break;
            }
            // Every reason closes the dialog with true; the caller reads exitCode to learn the
            // outcome.
            DialogResult = true;
        }
    }
}
