using Rendario.Infra.LogViewer.Classes;

namespace Rendario.Infra.LogViewer.Interfaces
{
    public interface ICurrentIndexProvider
    {
        /// <summary>
        /// Get the current index 
        /// </summary>
        CurrentIndexEventArgs GetCurrentIndex();


    }
}
