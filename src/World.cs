/*
 * Byte-sized enumerations for seasons, weather kinds and structure kinds.
 */
namespace Terrarium.Shared;

public enum Season : byte { Spring, Summer, Autumn, Winter }
public enum WeatherKind : byte { Rain, Fog }
public enum StructureKind : byte { None, Wall }
