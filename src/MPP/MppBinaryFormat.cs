/*
 * Binary formats, with None as the zero default.
 */
namespace TORLARIA.Core.MidiX.MPP;

public enum MppBinaryFormat
{
    None = 0,
    Owop,
    C30
}
