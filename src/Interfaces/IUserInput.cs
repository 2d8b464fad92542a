/*
 * Asks the user a yes-or-no question, given a header and message.
 */
namespace Rendario.Infra.LogViewer.Interfaces
{
    public interface IUserInput
    {
        bool AskYesNo(string header, string message);
    }
}
