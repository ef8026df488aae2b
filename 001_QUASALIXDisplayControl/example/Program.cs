/*
 * Takes one capabilities-string argument and prints its advertised input codes in hex, then the
 * codes matching each of three sources; exits 1 on a wrong argument count.
 */
using System;
using System.Linq;
using QUASALIX.DisplayControl;

// Prints the input sources a monitor advertises in its DDC/CI capabilities string.
if ( args.Length != 1 )
{
    Console.Error.WriteLine( "usage: QUASALIX.DisplayControl.Example \"<capabilities string>\"" );
    return 1;
}

var codes = CapabilitiesParser.ParseInputSources( args[ 0 ] );
// A null result is treated as no input list at all.
if ( codes is null )
{
    Console.WriteLine( "No input sources advertised (no VCP 60 list)." );
    return 0;
}

// Codes print sorted ascending as two-digit uppercase hex.
Console.WriteLine( "Input codes: " + string.Join( " ", codes.Order().Select( c => c.ToString( "X2" ) ) ) );
foreach ( var source in new[] { InputSource.UsbC, InputSource.DisplayPort, InputSource.Hdmi } )
{
    var matched = codes.Where( source.MatchCodes.Contains ).Order().Select( c => c.ToString( "X2" ) ).ToList();
    Console.WriteLine( source.Name + ": " + ( matched.Count > 0 ? string.Join( " ", matched ) : "not advertised" ) );
}

return 0;
