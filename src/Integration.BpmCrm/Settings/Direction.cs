/*
 * Enumerates two setting values naming transfer directions: BpmToOneC and OneCToBpm.
 */
namespace Integration.BpmCrm.Settings
{
    public enum Direction
    {
        BpmToOneC,
        OneCToBpm
    }

}
