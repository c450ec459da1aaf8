/*
 * Three stages, with None as the zero default value.
 */
namespace SydeRio.ShipDoor
{
    internal enum ShipDoorStage : byte
    {
        None,
        Sequence,
        Aborted,
    }
}
