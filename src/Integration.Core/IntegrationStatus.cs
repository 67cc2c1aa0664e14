/*
 * Two states of an integration: running or not running.
 */
namespace Integration.Core
{
    public enum IntegrationStatus
    {
        Running,

        NotRunning
    }
}
