/*
 * Checks that a logger from DisplayLog.For<T>() formats a message template and hands one finished
 * line to DisplayLog.Sink. The line starts with DISPLAY, a three-letter level and the type name. A
 * missing or throwing sink must not surface as an exception.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace QUASALIX.DisplayControl.Tests;

// DisplayLog.Sink is static: every test that sets it lives in this class, which xunit runs serially.
public class DisplayLogTests
{
    /// <summary>
    /// xunit builds a new class instance for each test, so every test starts with an empty list.
    /// </summary>
    private readonly List<string> _lines = new();

    [Fact]
    public void Logger_writes_one_line_with_placeholders_filled_in_order()
    {
        DisplayLog.Sink = _lines.Add;

        // The two arguments fill Name and Code in order, and X2 writes 0x11 as 11. Monitor has no
        // argument left, so it stays as literal text.
        DisplayLog.For<DisplayModeInfo>().Information( "Input {Name} set to {Code:X2} on {Monitor}", "HDMI", 0x11 );

        Assert.Equal( new[] { "DISPLAY INF DisplayModeInfo: Input HDMI set to 11 on {Monitor}" }, _lines );
    }

    [Fact]
    public void Logger_appends_the_exception()
    {
        DisplayLog.Sink = _lines.Add;

        // The exception is passed first and appears at the end as (TypeName: message).
        DisplayLog.For<DisplayModeInfo>().Debug( new InvalidOperationException( "no reply" ), "Read {Code:X2} failed", 0x60 );

        Assert.Equal( new[] { "DISPLAY DBG DisplayModeInfo: Read 60 failed (InvalidOperationException: no reply)" }, _lines );
    }

    [Fact]
    public void Logger_never_throws_without_a_sink_or_from_a_throwing_sink()
    {
        var logger = DisplayLog.For<DisplayModeInfo>();

        // This test passes only if nothing escapes, since it has no assertion.
        DisplayLog.Sink = null;
        logger.Warning( "no sink {Value}", 1 );

        DisplayLog.Sink = _ => throw new InvalidOperationException( "sink down" );
        logger.Warning( "throwing sink {Value}", 1 );

        // Clearing the sink keeps the throwing sink from reaching later tests.
        DisplayLog.Sink = null;
    }
}
