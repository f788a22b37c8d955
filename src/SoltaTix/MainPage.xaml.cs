/*
 * Shows the setup window in which the user picks an install folder and a language, then installs
 * or cancels. The constructor brands the window from the view data and config and fills the
 * language list from iceApp. It wires the handlers only after the initial values are set. Install,
 * by button or Enter, and a language change both pass the folder and language to iceApp through
 * saveUserDataAndCloseDialog and end with DialogResult true; ReOpenDueToLanguageChange tells the
 * two apart. Holding Ctrl+Shift+Alt on Install or Cancel opens an InstallationFailed dialog
 * instead, and the static DownloadNewerVersion carries the checkbox value across window instances.
 */
using SyvoRix;
using log4net;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace SoltaTix
{
    /// <summary>
    /// Interaction logic for MainPage.xaml
    /// </summary>
    public partial class MainPage : System.Windows.Window
    {
        /// <summary>
        /// Read only in the constructor, so it must be set before a MainPage is created to have any
        /// effect on it.
        /// </summary>
        public static bool ShowUpdateCheckBox = false;
        private static ILog logger = LogManager.GetLogger("MainPage");

        public MainPage(CiceApp iceApp)
        {
            InitializeComponent();

            this.iceApp = iceApp;

            //change Window icon
            string iconName = (ConfigFile.Instance.IsVelmeDexPartner) ? "VelmeDex.ico" : ConfigFile.Instance.ViewNameInIniFile + ".ico";
            // A VelmeDex partner gets VelmeDex.ico; otherwise the icon is named after the view, so
            // a view name "Music" loads "Music.ico" from the Resources/Icons folder.
            Uri iconURI = new Uri("pack://application:,,,/Resources/Icons/" + iconName, UriKind.Absolute);
            this.Icon = BitmapFrame.Create(iconURI);

            //init window title 
            this.Title = string.Format(getStringResource("String_allDialogsTitle"), ViewDependentData.Instance.ProductName);
            textAppName_1.Text = ViewDependentData.Instance.ProductName_Part1;
            textAppName_2.Text = ViewDependentData.Instance.ProductName_Part2;
            textAppName_3.Text = ViewDependentData.Instance.ProductName_Part3;

            if (string.IsNullOrEmpty(ViewDependentData.Instance.ProductName_ChooseFolderText))
            {
                // When the view data does supply folder text, this constructor leaves the block's
                // existing text untouched.
                textBlockChooseFolder.Text = getStringResource("String_installWizard_ChooseFolder_v2023");
            }

            if (firstTime)
            {
                //set message caption e.g. Tormera One Setup
                firstTime = false;

                ManagedData.g_MSIMessageCaption_FatalError = getStringResource("MSIErrorDialogTitle_FatalError");
                ManagedData.g_MSIMessageCaption_Error = getStringResource("MSIErrorDialogTitle_Error");
                ManagedData.g_MSIMessageCaption_Warning = getStringResource("MSIErrorDialogTitle_Warning");
            }

            installationFolderTextBox.Text = iceApp.getInstallDir();
            // Subscribed after the initial path is assigned, so that assignment does not run the
            // handler and the Install button keeps its initial enabled state until the first edit.
            installationFolderTextBox.TextChanged += InstallationFolderTextBox_TextChanged;

            SelectedLanguage = iceApp.getCurrentLanguage();

            //init language dropdown 
            int currentLanguageIndex = 0;
            foreach (KeyValuePair<string, string> entry in iceApp.getLanguages())
            {
                languageComboBox.Items.Add(new ComboBoxItem() { Content = entry.Value, Tag = entry.Key });
                if (entry.Key == SelectedLanguage)
                {
                    // Records the list index of the entry whose key matches the current language;
                    // with no match the first entry, index 0, is selected.
                    currentLanguageIndex = languageComboBox.Items.Count - 1;
                }
            }
            languageComboBox.SelectedIndex = currentLanguageIndex;
            // Attached after SelectedIndex is set because the handler closes the dialog; attaching
            // it first would close the dialog during construction.
            languageComboBox.SelectionChanged += languageComboBox_SelectionChanged;

            KeyDown += MainPage_KeyDown;

            string productNameBrushResId = ViewDependentData.Instance.ProductName_2_BrushResId;
            if (String.IsNullOrEmpty(productNameBrushResId))
                productNameBrushResId = "Brush_installWizard_header_foreground";
            // An empty brush id falls back to the header brush, and an id missing from Resources
            // leaves the default foreground.
            if (Resources.Contains(productNameBrushResId))
                textAppName_2.Foreground = Resources[productNameBrushResId] as System.Windows.Media.Brush;

            if (Resources.Contains(ViewDependentData.Instance.MainBrushResId))
            {
                installWizard_mainPanel.Background = (Resources[ViewDependentData.Instance.MainBrushResId] as System.Windows.Media.ImageBrush);
            }
            if (ConfigFile.Instance.IsVelmeDexPartner == true)
            {
                tormeraLogoInHeader.Visibility = Visibility.Hidden;
            }

            if (ShowUpdateCheckBox)
            {
                panelDownloadNewerVersion.Visibility = Visibility.Visible;
                // Shows the static value from the previous save, so a window reopened after a
                // language change keeps the user's choice.
                checkBoxDownloadNewerVersion.IsChecked = DownloadNewerVersion;
            }
            else
            {
                panelDownloadNewerVersion.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Checks the system requirements first, then whether another MSI is in progress; each
        /// check shows its own message and returns false. Only when both pass is the result of
        /// iceApp's running-product check returned.
        /// </summary>
        public bool canStartSetup()
        {
            if (!iceApp.VerifySystemRequirements())
            {
                MessageBox.Show(string.Format(getStringResource("ErrorMessage_SystemRequirementsFailed"), ViewDependentData.Instance.ProductName), Title, MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
            else if (iceApp.isAnotherMSIInProgress())
            {
                MessageBox.Show(string.Format(getStringResource("ErrorMessage_AnotherMSIInProgress"), ViewDependentData.Instance.ProductName), Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
            return iceApp.checkIfProductIsRunning(getStringResource("ErrorMessage_ProductIsAlreadyRunning"), Title, (int)ConfigFile.Instance.TormeraView);
        }
        private void MainPage_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Enter goes through the same path as the Install button, including the Ctrl+Shift+Alt
            // check, and only while that button is enabled.
            if (e.Key == Key.Return && buttonInstall.IsEnabled)
                buttonInstall_Click(null, null);
        }

        private CiceApp iceApp = null;
        private string SelectedLanguage { get; set; } = String.Empty;
        private bool firstTime = true;
        public bool ReOpenDueToLanguageChange { get; private set; } = false;
        public static bool DownloadNewerVersion { get; private set; } = true;

        private void InstallationFolderTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // A whitespace-only path disables Install, which also blocks Enter in
            // MainPage_KeyDown.
            buttonInstall.IsEnabled = !string.IsNullOrWhiteSpace(installationFolderTextBox.Text);
        }

        private void Hyperlink_Click(object sender, RoutedEventArgs e)
        {
            // Language "de" opens "eula_de.rtf".
            string eulaResourceFileName = string.Format("eula_{0}.rtf", SelectedLanguage);
            EulaDialog eulaDialog = new EulaDialog(eulaResourceFileName);
            eulaDialog.Owner = this;
            eulaDialog.Title = this.Title;
            eulaDialog.ShowDialog();
        }

        private void languageComboBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            SelectedLanguage = ((ComboBoxItem)languageComboBox.SelectedItem).Tag.ToString();
            try
            {
                // Plain "zh" is mapped to "zh-CN" before the culture is created. If creation
                // throws, the error is logged, the dialog stays open and SelectedLanguage already
                // holds the new key.
                CultureInfo culture = CultureInfo.CreateSpecificCulture(SelectedLanguage == "zh" ? "zh-CN" : SelectedLanguage);
                System.Threading.Thread.CurrentThread.CurrentUICulture = culture;
                ReOpenDueToLanguageChange = true;
                saveUserDataAndCloseDialog();
            }
            catch (Exception ex)
            {
                logger.Error("Error changing language: " + ex.Message);
            }
        }

        private void browseButton_Click(object sender, RoutedEventArgs e)
        {
            string folder = iceApp.browseFolder(installationFolderTextBox.Text.Trim(),
                                                new WindowInteropHelper(this).Handle,
                                                getStringResource("BrowseFolderDialog_Title"),
                                                string.Format(getStringResource("BrowseFolderDialog_Description"), ViewDependentData.Instance.ProductName));
            // An empty or whitespace-only result leaves the current path in place.
            if (!string.IsNullOrWhiteSpace(folder))
            {
                installationFolderTextBox.Text = folder.Trim();
            }
        }

        private void buttonInstall_Click(object sender, RoutedEventArgs e)
        {
            // All three modifiers must be held; Install then opens the InstallationFailed dialog
            // with false and neither saves nor closes.
            if ((Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Shift | ModifierKeys.Alt)) == (ModifierKeys.Control | ModifierKeys.Shift | ModifierKeys.Alt))
            {
                new InstallationFailed(this, false, iceApp.getCurrentLanguage()).ShowDialog();
            }
            else
            {
                saveUserDataAndCloseDialog();
            }
        }

        private void saveUserDataAndCloseDialog()
        {
            // Trims the folder before passing it on; assigning DialogResult then closes a window
            // shown with ShowDialog.
            iceApp.setMainPageData(installationFolderTextBox.Text.Trim(), SelectedLanguage);
            // An indeterminate checkbox counts as checked.
            DownloadNewerVersion = (checkBoxDownloadNewerVersion.IsChecked ?? true);
            DialogResult = true;
        }

        private void buttonCancel_Click(object sender, RoutedEventArgs e)
        {
            // Uses the same three-modifier check as Install, but passes true and keeps the dialog
            // open.
            if ((Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Shift | ModifierKeys.Alt)) == (ModifierKeys.Control | ModifierKeys.Shift | ModifierKeys.Alt))
            {
                new InstallationFailed(this, true, iceApp.getCurrentLanguage()).ShowDialog();
            }
            else
            {
                DialogResult = false;
            }
        }

        public string getStringResource(string key)
        {
            // A missing key returns the key itself, so absent text shows as its key; a present
            // resource that is not a string yields null.
            return this.Resources.Contains(key) ? (this.Resources[key] as String) : key;
        }
    }
}
