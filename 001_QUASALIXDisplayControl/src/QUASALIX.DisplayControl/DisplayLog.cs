using System;
using System.Text.RegularExpressions;

namespace QUASALIX.DisplayControl;
/// <summary>
/// The library's diagnostic sink. The library is host-agnostic - it writes to <see cref="Sink"/>,
/// which the host sets to point at wherever its own logging belongs. Unset, diagnostics go
/// nowhere: the library's normal operation never depends on its own logging.
/// </summary>
public static class DisplayLog
{
    /// <summary>
    /// Receives one formatted diagnostic line per call.
    /// </summary>
    public static Action<string> Sink { get; set; }

    internal static DisplayLogger For<T>() => new DisplayLogger( typeof( T ).Name );
}

/// <summary>
/// A source-qualified logger over <see cref="DisplayLog.Sink"/>, with Serilog-style
/// "{Name:format}" placeholders. The string formatting - a regex scan per call - happens only
/// when a sink is actually set.
/// </summary>
internal sealed class DisplayLogger
{
    private readonly string _source;

    public DisplayLogger(string source) => _source = source;

    public void Debug( string template, params object[] args ) => Write( "DBG", template, args, null );
    public void Debug( Exception ex, string template, params object[] args ) => Write( "DBG", template, args, ex );
    public void Information( string template, params object[] args ) => Write( "INF", template, args, null );
    public void Warning( string template, params object[] args ) => Write( "WRN", template, args, null );

    private void Write( string level, string template, object[] args, Exception ex )
    {
        // The sink is read once, so a concurrent reset between the check and the call cannot cause
        // a null invoke.
        var sink = DisplayLog.Sink;
        if ( sink is null )
        {
            return;
        }

        try
        {
            // A bad format spec throws here and is swallowed below, so that line is dropped.
            string message = Format( template, args );
            if ( ex is not null )
            {
                message += " (" + ex.GetType().Name + ": " + ex.Message + ")";
            }

            sink( "DISPLAY " + level + " " + _source + ": " + message );
        }
        catch
        {
            // Diagnostics never take the library down with them.
        }
    }

    // Replaces each {Name:format} (or {Name}) placeholder with the next argument, formatted; a
    // placeholder with no argument left is left as written.
    private static string Format( string template, object[] args )
    {
        // The counter is shared across matches, so arguments fill placeholders by position, not by
        // name.
        int i = 0;
        return Regex.Replace( template, @"\{[^{}]+\}", match =>
        {
            if ( i >= args.Length )
            {
                return match.Value;
            }

            string body = match.Value.Trim( '{', '}' );
            int colon = body.IndexOf( ':' );
            // A null argument gives empty text. For "{W} x {H:D4}" with (1920, 8), the result is
            // "1920 x 0008", formatted in the current culture.
            return colon < 0
                ? ( args[ i++ ]?.ToString() ?? string.Empty )
                : string.Format( "{0:" + body.Substring( colon + 1 ) + "}", args[ i++ ] );
        } );
    }
}
