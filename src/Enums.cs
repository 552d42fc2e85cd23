/*
 * Byte-sized enumerations for message kinds, terrain levels and the outcomes of a building check.
 */
namespace Terrarium.Shared;

public enum MsgType : byte
{
    Join = 1, Welcome, PlayerJoined, PlayerLeft,
    Inputs, Snapshot, Build, Structures, TileChanged,
}

public enum Level : byte { Low, Ground, High, Mountain }

public enum BuildCheck : byte
{
    Ok, OutsideWorld, TooFar, Occupied, TreeInTheWay, BadGround, PlayerInTheWay, NothingToRemove,
}
