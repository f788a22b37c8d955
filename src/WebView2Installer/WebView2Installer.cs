using System;
using System.Diagnostics;
using System.Threading;
using Microsoft.Win32;

namespace WebView2Installer
{
	/*
	 * created in order to have an executable for SoltaTix msi installer
	 * which will be executed in next versions (it won't be embedded anymore in the msi installer)
	 * drawbacks of msi specific custom actions 'EmbeddedChainer' (embedded in SoltaTix msi):
	 *  - suddenly all ActionData* vars are empty, so we cannot pass anything to the embedded .exe (no logging)
	 *  - we cannot access any ActionData* vars afterwards (RD_LOGFILE property is helpful)
	 */
    public class WebView2Installer
    {
		//**************************************************
		//**************************************************
		//**************************************************
		//logfile related
		private const string oldInstallerRegKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\BelsaTra";
		private const string newInstallerRegKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Tormera";
		private const string installerRegValue = @"WebViewInstallation";

		public static string InitialWebView2Version { get; private set; } = String.Empty;
		public static bool InstallerAlreadyRun { get; private set; } = false;

		static WebView2Installer()
		{
			InitialWebView2Version = getWebView2Version();
			// A log value under either the new or the old key counts as a previous run. This is
			// evaluated once, when the type is first used.
			InstallerAlreadyRun = findLogMessage(newInstallerRegKey) || findLogMessage(oldInstallerRegKey);
		}
		private static void logMessage(string message)
		{
			try
			{
				// Each call overwrites the single value, so only the last message is kept.
				Registry.SetValue(newInstallerRegKey, installerRegValue, (DateTime.Now.ToString() + "  " + message));
			}
			catch (Exception)
			{
				//ignore
			}
		}
		private static bool findLogMessage(string regKey) => Registry.GetValue(regKey, installerRegValue, null) != null;
		//**************************************************
		//**************************************************
		//**************************************************
		public static string getWebView2Version()
		{
			try
			{
				// The WOW6432Node path reads the 32-bit registry view; a missing key or value
				// gives an empty version.
				const string subKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";
				return (Registry.GetValue(subKey, "pv", null) as string) ?? String.Empty;
			}
			catch (Exception)
			{
				//ignore  
			}
			return String.Empty;
		}
		public static bool isWebView2Installed()
		{
			return !String.IsNullOrEmpty(getWebView2Version());
		}
        //The main entry point for the application.
        [STAThread]
        public static void Main(string[] args)
        {
            Thread.CurrentThread.Name = "UI";

			if (isWebView2Installed())
			{
				logMessage("WebView2 already installed, pv=" + getWebView2Version());
			}
			else
			{
				//start the installer
				ProcessStartInfo startInfo = new ProcessStartInfo();
				startInfo.CreateNoWindow = false;
				// UseShellExecute false means the file name is resolved against the working
				// directory and the application folder.
				startInfo.UseShellExecute = false;
				startInfo.FileName = "MicrosoftEdgeWebview2Setup.exe";
				startInfo.WindowStyle = ProcessWindowStyle.Hidden;
				startInfo.Arguments = "/silent /install";

				DateTime start = DateTime.Now;
				
				try
				{
					using (Process exeProcess = Process.Start(startInfo))
					{
						exeProcess.WaitForExit();
						logMessage(string.Format("Finished with exit code {0} in {1} seconds", exeProcess.ExitCode, (int)(DateTime.Now - start).TotalSeconds));
					}
				}
				catch (Exception ex)
				{
					logMessage(string.Format("ERROR '{0}' in {1} seconds", ex.Message, (int)(DateTime.Now - start).TotalSeconds));
					return;
				}
			}
        }
    }
}
