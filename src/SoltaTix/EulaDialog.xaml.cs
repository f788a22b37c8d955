/*
 * Loads an RTF file into the window's rich text box and lets the user print that text through the
 * standard print dialog.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.IO;

namespace SoltaTix
{
    /// <summary>
    /// Interaction logic for EulaDialog.xaml
    /// </summary>
    public partial class EulaDialog : Window
    {
        public EulaDialog(string fileName)
        {
            InitializeComponent();

            // If the file is missing, the box keeps whatever content the XAML gives it, and no
            // error is raised.
            if (File.Exists(fileName))
            {
                // The range covers the whole document, so Load replaces all existing content with
                // the RTF read from the stream.
                TextRange textRange = new TextRange(richTextBox.Document.ContentStart, richTextBox.Document.ContentEnd);
                FileStream fileStream = new FileStream(fileName, FileMode.OpenOrCreate);
                textRange.Load(fileStream, DataFormats.Rtf);
                fileStream.Close();
            }
        }

        private void printButton_Click(object sender, RoutedEventArgs e)
        {
            PrintDialog printDialog = new PrintDialog();
            if (printDialog.ShowDialog() == true)
            {
                // Printing goes through the flow document's own paginator, so pages follow the
                // printer's page size rather than the on-screen layout.
                printDialog.PrintDocument(((IDocumentPaginatorSource)richTextBox.Document).DocumentPaginator, "Printing EULA");
            }
        }

    }
}
