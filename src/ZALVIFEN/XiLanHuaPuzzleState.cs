/*
 * Plain enum numbered from zero, so an unset value reads as Idle.
 */
namespace ZALVIFEN
{
    public enum XiLanHuaPuzzleState
    {
        Idle,
        Activated,
        Open,
        Closed
    }
}
