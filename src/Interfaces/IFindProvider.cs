/*
 * Finds a position from a start index, direction and filter; exposes message count.
 */
using Rendario.Infra.LogReader;

namespace Rendario.Infra.LogViewer.Interfaces
{
    public interface IFindProvider
    {
        int Find(int index, SearchDirection direction, FilterExpression filter);
        int NumOfMessages { get; }
    }
}
