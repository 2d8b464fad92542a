/*
 * Read-only window that shows the fields of one log message, with each text block given the same
 * LogMessage as its DataContext; the OK button only closes it.
 */
using System.Windows;
using Rendario.Infra.LogReader;

namespace Rendario.Infra.LogViewer.Dialogs
{
    /// <summary>
    /// Interaction logic for PropertiesDialog.xaml
    /// </summary>
    public partial class PropertiesDialog : Window
    {
        public PropertiesDialog(LogMessage msg)
        {
            InitializeComponent();
            var context = msg;
            tbFileName.DataContext = context;
            tbLogDate.DataContext = context;
            tbOriginator.DataContext = context;
            tbSeverity.DataContext = context;
            tbCategories.DataContext = context;
            tbMessageType.DataContext = context;
            tbPID.DataContext = context;
            tbTID.DataContext = context;
            tbMessage.DataContext = context;

            // Starts false, and DialogFactory returns this value once the dialog closes.
            this.ApplyFilter = false;
        }

        public bool ApplyFilter { get; }

        private void OkButtonClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
