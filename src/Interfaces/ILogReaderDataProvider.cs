/*
 * Two contracts: re-reading the log from the current and top indexes along with a message count,
 * which UiUpdater uses, and supplying a LogReaderDataProvider.
 */
using Rendario.Infra.LogViewer.Classes;

namespace Rendario.Infra.LogViewer.Interfaces
{
    public interface IRefreshProvider
    {
        LogReader.LogFileReader.RefreshResult Refresh(int currentIndex, int topIndex);
        int NumOfMessages { get; }
    }

    public interface ILogReaderDataProvider
    {
        LogReaderDataProvider GetProvider();
    }
   }
