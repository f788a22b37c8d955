/*
 * Shows a modal notice that the installation or update failed, taking its owner, title and icon
 * from the calling window, and closes with a true dialog result on OK.
 */
using System.Windows;
using System.Windows.Markup;

namespace SoltaTix
{
    /// <summary>
    /// Interaction logic for InstallationFailed.xaml: tells that the installation, or the update, failed.
    /// </summary>
    public partial class InstallationFailed : Window
    {
        public InstallationFailed(Window owner, bool isUpdateInstallation, string language)
        {
            InitializeComponent();

            Owner = owner;
            Title = owner.Title;
            Icon = owner.Icon;
            Language = XmlLanguage.GetLanguage(language);
            // Looks the text up in the window's own resources; a missing key or a non-string entry
            // leaves it null.
            textBlockMessage.Text = Resources[isUpdateInstallation ? "String_InstallationFailed_UpdateText" : "String_InstallationFailed_Text"] as string;
        }

        private void okButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
