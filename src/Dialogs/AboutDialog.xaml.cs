using System.Reflection;

using System.Windows;
using System.Windows.Controls;

namespace Rendario.Infra.LogViewer.Dialogs
{
    public partial class AboutDialog : Window
    {
        public AboutDialog()
        {
            InitializeComponent();

            Assembly assembly = Assembly.GetExecutingAssembly();
            System.Version v = assembly.GetName().Version;
            tbVersion.Text = string.Format("Rendario Log Viewer Version {0}", v);
            
            object[] assemblyCopyrigths = assembly.GetCustomAttributes(typeof(AssemblyCopyrightAttribute), true);
            if ((assemblyCopyrigths != null) && (assemblyCopyrigths.Length > 0))
            {
                AssemblyCopyrightAttribute assemblyCopyright = assemblyCopyrigths[0] as AssemblyCopyrightAttribute;
                tbCopyright.Text = assemblyCopyright.Copyright;
            }
        }

        private void okButtonClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
