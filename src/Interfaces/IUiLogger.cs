/*
 * Reports errors and information as format strings with parameters; UiUpdater reports errors here.
 */
namespace Rendario.Infra.LogViewer.Interfaces
{
    public interface IUiLogger
    {
        void ReportError(string format, params object[] parameters);
        void ReportInfo(string format, params object[] parameters);
    }
}
