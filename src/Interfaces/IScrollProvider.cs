/*
 * Two contracts: scroll the selected message into view; focus the messages view.
 */
namespace Rendario.Infra.LogViewer.Interfaces
{
    public interface IScrollProvider
    {
        void ScrollSelectedMessageIntoView();
    }

    public interface IFocusProvider
    {
        void FocusOnMessagesView();
    }
}
