/*
 * Checks how saved text becomes the appearance and customer display settings. Parsing ignores case
 * and surrounding spaces and falls back to a default for null, empty or unknown text. Every enum
 * value also survives a round trip through its saved form.
 */
using Avalonia.Styling;
using EldeVex.Core.Models;
using Xunit;

namespace EldeVex.Tests;

public class SettingValuesTests
{
    /// <summary>
    /// "7" falls back like unknown text, so a number is not read as an enum value even though
    /// Enum.Parse would accept it.
    /// </summary>
    [Theory]
    [InlineData("Dark", AppAppearance.Dark)]
    [InlineData(" light ", AppAppearance.Light)]
    [InlineData(null, AppAppearance.System)]
    [InlineData("", AppAppearance.System)]
    [InlineData("Sepia", AppAppearance.System)]
    [InlineData("7", AppAppearance.System)]
    public void Appearance_parses_saved_text_and_falls_back_to_system(string? raw, AppAppearance expected)
        => Assert.Equal(expected, AppAppearanceExtensions.Parse(raw));

    [Fact]
    public void Appearance_round_trips_through_its_saved_text_and_maps_to_a_theme()
    {
        foreach (var value in Enum.GetValues<AppAppearance>())
            Assert.Equal(value, AppAppearanceExtensions.Parse(value.ToString()));
        // System maps to ThemeVariant.Default, which Avalonia resolves from the platform theme.
        Assert.Equal(ThemeVariant.Dark, AppAppearance.Dark.ToThemeVariant());
        Assert.Equal(ThemeVariant.Default, AppAppearance.System.ToThemeVariant());
    }

    /// <summary>
    /// Null and unknown text give Local here, whereas appearance falls back to System.
    /// </summary>
    [Theory]
    [InlineData("off", CustomerDisplayMode.Off)]
    [InlineData("BROADCAST", CustomerDisplayMode.Broadcast)]
    [InlineData(" display", CustomerDisplayMode.Display)]
    [InlineData(null, CustomerDisplayMode.Local)]
    [InlineData("mirror", CustomerDisplayMode.Local)]
    public void Display_mode_parses_saved_text_and_defaults_to_local(string? raw, CustomerDisplayMode expected)
        => Assert.Equal(expected, CustomerDisplayModeExtensions.Parse(raw));

    [Fact]
    public void Display_mode_round_trips_through_its_setting_value()
    {
        // The round trip goes through ToSettingValue rather than ToString, so Parse has to accept
        // whatever text ToSettingValue writes for every mode.
        foreach (var mode in Enum.GetValues<CustomerDisplayMode>())
            Assert.Equal(mode, CustomerDisplayModeExtensions.Parse(CustomerDisplayModeExtensions.ToSettingValue(mode)));
    }
}
