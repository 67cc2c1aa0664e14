/*
 * Turns extracted source data into a transform result, guided by an integration config.
 */
namespace Integration.Core
{
    public interface IDataTransformer
    {
        ITransformResult Transform(IData sourceData, IIntegrationConfig integrationConfig);
    }
}
