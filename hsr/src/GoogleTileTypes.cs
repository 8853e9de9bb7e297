/*
 * Lists five map tile kinds with fixed integer values from zero to four.
 */
namespace hsr
{
    public enum GoogleTileTypes
    {
        Hybrid = 0,
        Physical = 1,
        Street = 2,
        Satellite = 3,
        WaterOverlay = 4
    }
}
