/*
 * Checks that CapabilitiesParser.ParseInputSources pulls the codes listed under VCP entry 60 out
 * of a monitor capabilities string. When the vcp list, the 60 entry or its codes are absent, it
 * should return null.
 */
using System.Linq;
using Xunit;

namespace QUASALIX.DisplayControl.Tests;

public class CapabilitiesParserTests
{
    [Fact]
    public void ParseInputSources_gives_the_vcp_60_codes_only()
    {
        // Entries 14, CC and D6 carry their own bracketed values. Only the list after 60 should
        // come back, read as hex, so 0F gives 15.
        const string caps = "(prot(monitor)type(lcd)model(Q27)cmds(01 02 03 0C E3 F3)"
            + "vcp(02 04 10 12 14(05 08 0B) 16 60(0F 11 1B) AC CC(01 02) D6(01 04))mccs_ver(2.2))";

        var codes = CapabilitiesParser.ParseInputSources( caps );

        Assert.Equal( new[] { 0x0F, 0x11, 0x1B }, codes.Order() );
        // Of the three returned codes, only 1B is among the UsbC match codes.
        Assert.Equal( new[] { 0x1B }, codes.Where( InputSource.UsbC.MatchCodes.Contains ) );
    }

    [Fact]
    public void ParseInputSources_accepts_capitals_and_keeps_nested_parentheses_balanced()
    {
        // The inner group (10 11) is flattened into the 60 list, and the 62 after the closing
        // parenthesis is not included.
        var codes = CapabilitiesParser.ParseInputSources( "(VCP(10 60(0F (10 11) 12) 62))" );

        Assert.Equal( new[] { 0x0F, 0x10, 0x11, 0x12 }, codes.Order() );
    }

    [Theory]
    [InlineData( "(prot(monitor)type(lcd))" )]
    [InlineData( "(vcp(02 10 14(05 08)))" )]
    [InlineData( "(vcp(10 60() 62))" )]
    public void ParseInputSources_is_null_without_vcp_list_60_entry_or_codes( string caps )
    {
        Assert.Null( CapabilitiesParser.ParseInputSources( caps ) );
    }
}
