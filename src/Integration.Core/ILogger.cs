/*
 * Logs information and error messages as strings, with a separate parameterless Clean call.
 */
namespace Integration.Core
{
    public interface ILogger
    {
        void LogInformation(string s);

        void LogError(string s);

        void Clean();
    }
}
