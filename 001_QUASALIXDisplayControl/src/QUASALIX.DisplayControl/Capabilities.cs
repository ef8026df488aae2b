using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;


namespace QUASALIX.DisplayControl;

/// <summary>
/// Extracts what a monitor's DDC/CI capabilities string advertises. Pure - no I/O.
/// </summary>
public static class CapabilitiesParser
{
    /// <summary>
    /// The supported input sources, from the VCP 60 entry of a capabilities string, or null when
    /// the string has none. The source list is kept balanced - some monitors nest parentheses
    /// inside it - and the search accepts any capitalisation of the string's own "vcp(" name.
    /// </summary>
    public static IReadOnlySet<int> ParseInputSources( string capabilities )
    {
        // The VCP list is opened by "vcp(" and holds codes, each optionally followed by its
        // value list in parentheses, e.g. "vcp(10 60(0F 10))". The match is case-insensitive.
        int start = capabilities.IndexOf( "vcp(", StringComparison.OrdinalIgnoreCase );
        // No "vcp(" anywhere means the monitor advertises no VCP codes, so no input list can be
        // found.
        if ( start < 0 )
        {
            return null;
        }

        // Start past the "vcp(" itself.
        int i = start + 4;
        var code = new StringBuilder();
        while ( i < capabilities.Length )
        {
            char c = capabilities[i];
            // A ')' at this level closes the VCP list itself, so code 60 was not listed with
            // values.
            if ( c == ')' )
            {
                break;
            }

            // A '(' opens the value list of the code just read. The inner loop skips the list and
            // leaves i one past its matching ')', even when lists nest.
            if ( c == '(' )
            {
                string name = code.ToString();
                code.Clear();
                int list = i + 1;
                int depth = 1;
                for ( i++; i < capabilities.Length && depth > 0; i++ )
                {
                    if ( capabilities[i] == '(' )
                    {
                        depth++;
                    }
                    else if ( capabilities[i] == ')' )
                    {
                        depth--;
                    }
                }

                if ( name.Equals( "60", StringComparison.OrdinalIgnoreCase ) )
                {
                    // The list text runs from just after '(' to just before its closing ')'. For
                    // "vcp(60(0F 10))", list is 7 and i ends at 13, so the length is 13 - 1 - 7 =
                    // 5, giving "0F 10". Math.Max keeps the length at zero when '(' is the last
                    // character.
                    return ParseHexList( capabilities.Substring( list, Math.Max( 0, i - 1 - list ) ) );
                }
            }
            else
            {
                // Whitespace ends a code, so only the token right before '(' names the list.
                if ( char.IsWhiteSpace( c ) )
                {
                    code.Clear();
                }
                else
                {
                    code.Append( c );
                }

                // Only this branch advances i here; the '(' branch has already moved past its
                // list.
                i++;
            }
        }

        return null;
    }

    private static IReadOnlySet<int> ParseHexList( string list )
    {
        var values = new HashSet<int>();
        foreach ( string token in list.Split( ( char[] )null, StringSplitOptions.RemoveEmptyEntries ) )
        {
            // Tokens from nested lists keep their parentheses, e.g. "(11", so the parentheses are
            // trimmed before the hex parse. Tokens that are not hex are skipped.
            if ( int.TryParse( token.Trim( '(', ')' ), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int value ) )
            {
                values.Add( value );
            }
        }

        // An empty list reads the same as no entry, so callers handle one "nothing" case.
        return values.Count > 0 ? values : null;
    }
}
