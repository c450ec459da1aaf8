/*
 * Sets the passenger's scan node fields. The header always becomes the display name and the
 * subtitle is cleared. The ranges reset to 18 and 1 only for a newly created node or one whose max
 * range is zero or negative.
 */
using PriveZa.AI;

namespace PriveZa;

internal static class PassengerContract
{
    internal const string DisplayName = "Passenger";
    internal const int ScanNodeMaxRange = 18;
    internal const int ScanNodeMinRange = 1;
    internal const float DefaultPowerLevel = 2.5f;
    internal const int DefaultMaxCount = 1;
    internal const int DefaultHealth = 5;

    internal static void RepairScanNode(bool created, ref string header, ref string subtitle,
        ref int maxRange, ref int minRange)
    {
        header = DisplayName;
        subtitle = string.Empty;
        if (created || maxRange <= 0)
        {
            maxRange = ScanNodeMaxRange;
            minRange = ScanNodeMinRange;
        }
    }
}
