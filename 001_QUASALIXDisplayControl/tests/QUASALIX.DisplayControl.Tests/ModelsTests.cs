/*
 * Checks that DisplayModeInfo compares by value, so equal width, height and frequency count once
 * in a HashSet, and that it and RotationOption print readable text.
 */
using System.Collections.Generic;
using Xunit;

namespace QUASALIX.DisplayControl.Tests;

public class ModelsTests
{
    [Fact]
    public void Display_modes_with_the_same_values_are_one_and_print_readably()
    {
        var modes = new HashSet<DisplayModeInfo>
        {
            new DisplayModeInfo { Width = 1920, Height = 1080, Frequency = 60 },
            new DisplayModeInfo { Width = 1920, Height = 1080, Frequency = 60 },
            new DisplayModeInfo { Width = 1920, Height = 1080, Frequency = 144 },
        };

        // The two 60Hz modes collapse into one, and the 144Hz mode stays distinct, leaving 2.
        Assert.Equal( 2, modes.Count );
        Assert.Equal( "1920 x 1080 @ 60Hz", new DisplayModeInfo { Width = 1920, Height = 1080, Frequency = 60 }.ToString() );
        // RotationOption prints its label, not the number 90.
        Assert.Equal( "Portrait", new RotationOption( 90, "Portrait" ).ToString() );
    }
}
