/*
 * Combines the IUiLogger and IUserInput contracts into one interface without adding any members.
 */
namespace Rendario.Infra.LogViewer.Interfaces
{
    public interface IUiLoggerWithUserInput : IUiLogger, IUserInput
    {
    }
}
