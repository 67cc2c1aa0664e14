/*
 * Receives IntegrationMetrics objects through Handle.
 */
namespace Integration.Core
{
    public interface IUpdateMetricsHandler
    {
        void Handle(IntegrationMetrics metrics);
    }
}
