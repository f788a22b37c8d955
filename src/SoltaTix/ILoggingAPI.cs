/*
 * Reports an installer error message; InstallerLoggingAPI writes it through log4net.
 */
namespace SoltaTix
{
    public interface ILoggingAPI
    {
        void reportError(string message);
    }
}
