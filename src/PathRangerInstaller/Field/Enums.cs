/*
 * Declares the map's option sets as enums whose values count from zero in declaration order.
 */
namespace PathRangerInstaller.Field;

public enum BaseLayer
{
    Mil,
    Day,
    Nvg,
    Olive,
    Sat,
}

public enum GridKind
{
    /// <summary>
    /// Off is zero, so an unassigned GridKind defaults to Off.
    /// </summary>
    Off,
    Utm,
    Mgrs,
    Rso,
    LatLon,
}

public enum MarkerKind
{
    Pin,
    Start,
    End,
    Me,
    Beacon,
    BeaconSos,
    Dot,
    DrawPt,
}

public enum Prefer
{
    Trails,
    Shortest,
    Roads,
}

public enum SegKind
{
    Trail,
    Straight,
    Terrain,
    Manual,
}
