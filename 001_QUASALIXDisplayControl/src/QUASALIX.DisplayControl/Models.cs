using System.Collections.Generic;
using System.Linq;

namespace QUASALIX.DisplayControl;

/// <summary>
/// A display resolution + refresh rate pair. Its properties are init-only, so the class is
/// immutable after construction.
/// </summary>
public class DisplayModeInfo
{
    /// <summary>The width in pixels.</summary>
    public int Width { get; init; }

    /// <summary>The height in pixels.</summary>
    public int Height { get; init; }

    /// <summary>The refresh rate in Hz.</summary>
    public int Frequency { get; init; }

    /// <inheritdoc />
    public override string ToString() => $"{Width} x {Height} @ {Frequency}Hz";

    /// <inheritdoc />
    public override bool Equals( object obj )
    {
        // Equality uses all three fields, as GetHashCode does, so two separately created 1920 x
        // 1080 @ 60Hz modes collapse to one key in a set or dictionary.
        return obj is DisplayModeInfo mode &&
               Width == mode.Width &&
               Height == mode.Height &&
               Frequency == mode.Frequency;
    }

    /// <inheritdoc />
    public override int GetHashCode() => System.HashCode.Combine( Width, Height, Frequency );
}

/// <summary>One app-facing rotation option, in turn order starting from the natural 0-degree state.</summary>
public sealed record RotationOption( int Degrees, string Label )
{
    /// <inheritdoc />
    public override string ToString() => Label;
}

/// <summary>
/// A DDC/CI-switchable input, with its name, the code driven to it and the values that count as
/// being on it. USB-C is listed with the codes monitors actually report it under.
/// </summary>
public sealed record InputSource( string Name, int Code, IReadOnlyList<int> MatchCodes )
{
    /// <summary>The USB-C input.</summary>
    public static InputSource UsbC { get; } = new InputSource(
        "USB-C", 0x1B, new[] { 0x1B, 0x15, 0x16, 0x17, 0x19 } );

    /// <summary>The DisplayPort input.</summary>
    public static InputSource DisplayPort { get; } = new InputSource(
        "DisplayPort", 0x0F, new[] { 0x0F, 0x10 } );

    /// <summary>The HDMI input.</summary>
    public static InputSource Hdmi { get; } = new InputSource(
        "HDMI", 0x11, new[] { 0x11, 0x12 } );
}
