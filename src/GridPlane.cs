/*
 * Six named plane kinds, with None as the default zero value.
 */
namespace NoHammerBuildMenu
{
    internal enum GridPlane
    {
        None,
        Terrain,
        Top,
        Bottom,
        WallX,
        WallZ
    }
}
