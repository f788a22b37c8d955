using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace SyvoRix
{
    /// <summary>
    /// The setup engine: the setup's state, the checks before setup, the external processes of the install steps, and
    /// the product's MSI (read and installed through msi.dll).
    /// </summary>
    public class CiceApp
    {
        private readonly string productGeneration;
        private string installDir;
        private string currentLanguage;
        private DataFromMSI dataFromMSI = new DataFromMSI();

        private Process stepProcess = null;
        private bool restartCodesAreSuccess = false;
        private Thread msiThread = null;
        private uint msiResult = 0;
        private Process tormeraProcess = null;
        // msi.dll keeps the handler; holding it here keeps it from being collected while an installation runs.
        private InstallUIHandler msiUIHandler;

        public CiceApp(string productGeneration, string defaultInstallDir, string language)
        {
            this.productGeneration = productGeneration;
            this.installDir = defaultInstallDir;
            this.currentLanguage = language;
        }

        public string getProductGeneration() => productGeneration;
        public string getInstallDir() => installDir;
        public string getCurrentLanguage() => currentLanguage;

        public void setMainPageData(string installDir, string language)
        {
            this.installDir = installDir;
            this.currentLanguage = language;
        }

        /// <summary>Language code and display name of each language the setup offers.</summary>
        public Dictionary<string, string> getLanguages()
        {
            return new Dictionary<string, string> { { "en", "English" }, { "de", "Deutsch" } };
        }

        /// <summary>Windows Vista (6.0) or later.</summary>
        public bool VerifySystemRequirements()
        {
            return Environment.OSVersion.Platform == PlatformID.Win32NT && Environment.OSVersion.Version >= new Version(6, 0);
        }

        /// <summary>Windows Installer holds its global _MSIExecute mutex while an installation runs.</summary>
        public bool isAnotherMSIInProgress()
        {
            Mutex mutex;
            if (!Mutex.TryOpenExisting(@"Global\_MSIExecute", out mutex))
                return false;
            mutex.Dispose();
            return true;
        }

        /// <summary>
        /// While Tormera runs, tells the user and lets them retry or cancel; true when setup may go on. Every view
        /// installs the same Tormera.exe.
        /// </summary>
        public bool checkIfProductIsRunning(string message, string title, int view)
        {
            while (Process.GetProcessesByName("Tormera").Length > 0)
            {
                if (MessageBox.Show(message, title, MessageBoxButtons.RetryCancel, MessageBoxIcon.Warning) == DialogResult.Cancel)
                    return false;
            }
            return true;
        }

        private class OwnerWindow : IWin32Window
        {
            public IntPtr Handle { get; set; }
        }

        /// <summary>The chosen folder, or empty when the user cancels.</summary>
        public string browseFolder(string initialFolder, IntPtr owner, string title, string description)
        {
            using (var dialog = new FolderBrowserDialog { SelectedPath = initialFolder, Description = title + Environment.NewLine + description })
            {
                return dialog.ShowDialog(new OwnerWindow { Handle = owner }) == DialogResult.OK ? dialog.SelectedPath : string.Empty;
            }
        }

        /// <summary>
        /// True only when the file carries an Authenticode signature whose signer's subject is rdn, written in the
        /// certificate's own order (C=... first).
        /// </summary>
        public bool verifyEmbeddedSignature(string filePath, string rdn)
        {
            try
            {
                var signer = new X509Certificate2(X509Certificate.CreateFromSignedFile(filePath));
                return signer.SubjectName.Decode(X500DistinguishedNameFlags.None) == rdn;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Starts the program without a window as the current step's process. restartCodesAreSuccess: the exit codes
        /// that ask for a restart (3010, 1641) count as success too, as a prerequisite's setup gives them.
        /// </summary>
        public bool launchProcess(string path, string arguments, bool restartCodesAreSuccess)
        {
            try
            {
                this.restartCodesAreSuccess = restartCodesAreSuccess;
                stepProcess = Process.Start(new ProcessStartInfo(path, arguments) { UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden });
                return stepProcess != null;
            }
            catch (Exception)
            {
                stepProcess = null;
                return false;
            }
        }

        public bool isProcessThreadStepFinished(InstallStep step, ref bool success)
        {
            if (step == InstallStep.RunTormeraMsi)
            {
                if (msiThread == null || msiThread.IsAlive)
                    return false;
                success = msiResult == 0;
                return true;
            }
            if (stepProcess != null && !stepProcess.HasExited)
                return false;
            int exitCode = stepProcess?.ExitCode ?? -1;
            success = exitCode == 0 || (restartCodesAreSuccess && (exitCode == 3010 || exitCode == 1641));
            return true;
        }

        public void stopProcessThreadStep(InstallStep step)
        {
            try
            {
                if (stepProcess != null && !stepProcess.HasExited)
                    stepProcess.Kill();
            }
            catch (InvalidOperationException)
            {
                // it has just ended
            }
        }

        public DataFromMSI updateProductPropertiesFromMsi(string msiPath)
        {
            var data = new DataFromMSI();
            uint database, view, record;
            if (MsiOpenDatabaseW(msiPath, IntPtr.Zero, out database) != 0)
                return data;
            if (MsiDatabaseOpenViewW(database, "SELECT `Property`, `Value` FROM `Property`", out view) == 0)
            {
                if (MsiViewExecute(view, 0) == 0)
                {
                    while (MsiViewFetch(view, out record) == 0)
                    {
                        string value = getRecordString(record, 2);
                        switch (getRecordString(record, 1))
                        {
                            case "AppDataFolderName":
                                data.appDataFolderFromMsi = value;
                                data.appDataChildFolderName = value.Substring(value.LastIndexOf('\\') + 1);
                                break;
                            case "RegistryKeyName":
                                data.regKeyNameFromMsi = value;
                                break;
                            case "ProductVersion":
                                data.versionFromMsi = value;
                                break;
                        }
                        MsiCloseHandle(record);
                    }
                }
                MsiCloseHandle(view);
            }
            MsiCloseHandle(database);
            return dataFromMSI = data;
        }

        private static string getRecordString(uint record, uint field)
        {
            var buffer = new StringBuilder(256);
            uint length = (uint)buffer.Capacity;
            if (MsiRecordGetStringW(record, field, buffer, ref length) == ERROR_MORE_DATA)
            {
                buffer.Capacity = (int)++length;
                MsiRecordGetStringW(record, field, buffer, ref length);
            }
            return buffer.ToString();
        }

        /// <summary>
        /// Installs the MSI into getInstallDir() on a worker thread; its fatal errors, errors and warnings are shown in
        /// message boxes. isProcessThreadStepFinished reports it as the RunTormeraMsi step.
        /// </summary>
        public bool step_LaunchPCInstallation(string msiPath)
        {
            msiUIHandler = showMsiMessage;
            MsiSetInternalUI(INSTALLUILEVEL_NONE, IntPtr.Zero);
            MsiSetExternalUIW(msiUIHandler, INSTALLLOGMODE_FATALEXIT | INSTALLLOGMODE_ERROR | INSTALLLOGMODE_WARNING, IntPtr.Zero);
            string commandLine = string.Format("INSTALLDIR=\"{0}\"", installDir);
            msiResult = ERROR_INSTALL_FAILURE;
            msiThread = new Thread(() => msiResult = MsiInstallProductW(msiPath, commandLine)) { IsBackground = true };
            msiThread.Start();
            return true;
        }

        private int showMsiMessage(IntPtr context, uint messageType, string message)
        {
            string caption;
            switch (messageType & 0xFF000000)
            {
                case INSTALLMESSAGE_FATALEXIT: caption = ManagedData.g_MSIMessageCaption_FatalError; break;
                case INSTALLMESSAGE_ERROR: caption = ManagedData.g_MSIMessageCaption_Error; break;
                case INSTALLMESSAGE_WARNING: caption = ManagedData.g_MSIMessageCaption_Warning; break;
                default: return 0;
            }
            // The low bits are MessageBox's MB_ buttons and icon flags; its answer is returned as the IDOK, IDCANCEL ... value.
            return (int)MessageBox.Show(message, caption, (MessageBoxButtons)(messageType & 0x0F), (MessageBoxIcon)(messageType & 0xF0));
        }

        private string getTormeraExePath() => Path.Combine(installDir, "Tormera.exe");

        /// <summary>Starts the installed Tormera.exe without waiting for it.</summary>
        public void launchTormeraPlayer()
        {
            try
            {
                tormeraProcess = Process.Start(new ProcessStartInfo(getTormeraExePath()) { UseShellExecute = false, WorkingDirectory = installDir });
            }
            catch (Exception)
            {
                tormeraProcess = null;
            }
        }

        /// <summary>Makes sure Tormera.exe runs: starts it unless the one launchTormeraPlayer started still runs.</summary>
        public bool startTormeraApp()
        {
            if (!isTormeraAlive())
                launchTormeraPlayer();
            return isTormeraAlive();
        }

        public bool isTormeraAlive() => tormeraProcess != null && !tormeraProcess.HasExited;

        /// <summary>Stores the settings under the product's registry key, the one the MSI names.</summary>
        public void writeSoltaTixSettingsInRegistry(string settings)
        {
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\" + dataFromMSI.regKeyNameFromMsi, "SoltaTixSettings", settings);
        }

        private delegate int InstallUIHandler(IntPtr context, uint messageType, [MarshalAs(UnmanagedType.LPWStr)] string message);

        private const uint ERROR_MORE_DATA = 234, ERROR_INSTALL_FAILURE = 1603;
        private const int INSTALLUILEVEL_NONE = 2;
        private const uint INSTALLMESSAGE_FATALEXIT = 0x00000000, INSTALLMESSAGE_ERROR = 0x01000000, INSTALLMESSAGE_WARNING = 0x02000000;
        private const uint INSTALLLOGMODE_FATALEXIT = 1 << 0, INSTALLLOGMODE_ERROR = 1 << 1, INSTALLLOGMODE_WARNING = 1 << 2;

        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        private static extern uint MsiOpenDatabaseW(string path, IntPtr persist, out uint database);
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        private static extern uint MsiDatabaseOpenViewW(uint database, string query, out uint view);
        [DllImport("msi.dll")]
        private static extern uint MsiViewExecute(uint view, uint record);
        [DllImport("msi.dll")]
        private static extern uint MsiViewFetch(uint view, out uint record);
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        private static extern uint MsiRecordGetStringW(uint record, uint field, StringBuilder buffer, ref uint length);
        [DllImport("msi.dll")]
        private static extern uint MsiCloseHandle(uint handle);
        [DllImport("msi.dll")]
        private static extern int MsiSetInternalUI(int level, IntPtr window);
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        private static extern InstallUIHandler MsiSetExternalUIW(InstallUIHandler handler, uint filter, IntPtr context);
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        private static extern uint MsiInstallProductW(string packagePath, string commandLine);
    }
}
