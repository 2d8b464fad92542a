/*
 * Timeline operations: auto-move with scroll and refresh settings, refresh updates, split-file
 * changes.
 */
namespace Rendario.Infra.LogViewer.Interfaces
{
    public interface ITimelineInteraction
    {
        void AutoMoveTimelineAndUpdateSettings(bool autoScroll, bool autoRefresh);
        void UpdateTimelineDueRefresh(bool manualRefresh);
        void SplitFilesChanged();
    }
}
