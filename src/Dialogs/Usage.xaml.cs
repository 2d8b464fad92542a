/*
 * Help window that, once loaded, shows a fixed heading followed by the text of the embedded
 * Shortcuts.txt resource from the running assembly.
 */
using System.Windows;
using System.Windows.Controls;
using System.Reflection;
using System.IO;

namespace Rendario.Infra.LogViewer.Dialogs
{
    /// <summary>
    /// Interaction logic for Usage.xaml
    /// </summary>
    public partial class Usage : Window
    {
        private string timelineUsage = "Shortcuts:\n\n";

        public Usage(Window parent)
        {
            InitializeComponent();
            this.Owner = parent;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Assembly executingAssembly = System.Reflection.Assembly.GetExecutingAssembly();
            string resourceName = "Rendario.Infra.LogViewer.Shortcuts.txt";

            // Both streams are disposed when the block ends; the text is read on each load and
            // prefixed with timelineUsage.
            using (Stream s = executingAssembly.GetManifestResourceStream(resourceName))
            using (StreamReader sr = new StreamReader(s))
            {
                this.tbUsage.Text = this.timelineUsage + sr.ReadToEnd();
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
