/*
 * Holds only uint constants whose names read as byte offsets into player-info, entity, matrix, ped
 * and script records, plus one flag value.
 */
namespace GtaTrilogyRpc.Games.SanAndreas;

internal static class SaOffsets
{
    public const uint PlayerInfoPed = 0x00;
    public const uint PlayerInfoState = 0xDC;

    public const uint EntityMatrix = 0x14;
    public const uint EntityPlacementPos = 0x04;
    public const uint MatrixPos = 0x30;

    public const uint EntityModelIndex = 0x22;
    public const uint EntityAreaCode = 0x2F;

    public const uint PedFlags = 0x46C;
    /// <summary>
    /// The value 0x100 is a single bit (bit 8), tested as a flag rather than used as an offset.
    /// </summary>
    public const uint PedFlagInVehicle = 0x100;
    public const uint PedVehicle = 0x58C;

    public const uint ScriptNext = 0x00;
    public const uint ScriptName = 0x08;
    public const uint ScriptIsMission = 0xDC;
}
