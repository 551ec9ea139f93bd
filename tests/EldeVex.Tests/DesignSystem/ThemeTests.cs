using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.VisualTree;
using EldeVex.DesignSystem;
using Xunit;

namespace EldeVex.Tests.DesignSystem;

public sealed class ThemeTests
{
    private static readonly string Src = Path.Combine(FindRepoRoot(), "src");

    /// <summary>
    /// A view whose StaticResource key is missing throws when it opens; one whose DynamicResource
    /// key is missing shows nothing there. Every key the views and their code ask for must be in
    /// the theme, in light and in dark.
    /// </summary>
    [Fact]
    public void EveryResourceKeyUsedUnderSrcIsInTheThemeInLightAndDark()
    {
        var keys = new SortedSet<string>(StringComparer.Ordinal);
        foreach (string file in Directory.EnumerateFiles(Src, "*.axaml", SearchOption.AllDirectories))
        {
            foreach (Match m in Regex.Matches(File.ReadAllText(file), @"\{(?:Static|Dynamic)Resource\s+(\w+)\}"))
            {
                keys.Add(m.Groups[1].Value);
            }
        }

        foreach (string file in Directory.EnumerateFiles(Src, "*.cs", SearchOption.AllDirectories))
        {
            // FindResource("X"), GetResourceObservable("X"), new DynamicResourceExtension("X"),
            // and the views' own helpers Resource("X") / BindResource(target, property, "X").
            foreach (Match m in Regex.Matches(File.ReadAllText(file), @"Resource\w*\((?:[^()""]*,\s*)?""(\w+)"""))
            {
                keys.Add(m.Groups[1].Value);
            }
        }

        List<string> missing = [];
        UiSession.Run(() =>
        {
            Styles theme = UiSession.LoadTheme();
            foreach (string key in keys)
            {
                foreach (ThemeVariant variant in new[] { ThemeVariant.Light, ThemeVariant.Dark })
                {
                    if (!theme.TryGetResource(key, variant, out _))
                    {
                        missing.Add($"{key} ({variant})");
                    }
                }
            }
        });

        Assert.True(keys.Count > 50, $"only {keys.Count} keys found under {Src}");
        Assert.Empty(missing);
    }

    /// <summary>
    /// Real views that use only DesignSystem controls and theme keys open, lay out and switch
    /// between light and dark without an error. Their view models are other steps' work, so the
    /// markup is loaded without x:Class, x:DataType and code-behind handlers, and without data.
    /// </summary>
    [Theory]
    [InlineData("Features/Store/StoreProductDetailView.axaml", "Описание")]
    [InlineData("Features/Supplies/CashShortageDialog.axaml", "Не хватает")]
    [InlineData("Features/Shift/ShiftGateView.axaml", null)]
    [InlineData("Features/Shell/SyncBanner.axaml", "Повторить")]
    [InlineData("Features/Shell/UpdateBanner.axaml", "Перезапустить")]
    [InlineData("Features/Shell/PrintBanner.axaml", null)]
    [InlineData("Features/Shell/FiscalBanner.axaml", null)]
    public void ViewOpensWithTheTheme(string path, string? shownText)
    {
        // Also left out: handlers in the code-behind (KeyDown="OnKeyDown").
        string xaml = Regex.Replace(File.ReadAllText(Path.Combine(Src, path)),
            @"\s(?:x:Class|x:DataType|x:CompileBindings|DataType|[\w.]+(?==""On[A-Z]))=""[^""]*""", "");

        UiSession.Run(() =>
        {
            var view = (Control)AvaloniaRuntimeXamlLoader.Load(xaml, typeof(Icon).Assembly);
            var window = new Window { Width = 900, Height = 700, Content = view };
            window.Show();
            foreach (ThemeVariant variant in new[] { ThemeVariant.Light, ThemeVariant.Dark })
            {
                window.RequestedThemeVariant = variant;
                window.UpdateLayout();
            }

            if (shownText is not null)
            {
                // The text sits in a DesignSystem control's template or beside it: the theme applied.
                Assert.Contains(window.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == shownText);
            }

            window.Close();
        });
    }

    /// <summary>
    /// The cash-shortage dialog shows the missing amount in the danger colour: BillLine turns
    /// Tone=Negative into the red value, in either theme.
    /// </summary>
    [Fact]
    public void NegativeBillLineShowsItsValueInDanger()
    {
        UiSession.Run(() =>
        {
            var line = new BillLine { Label = "Не хватает", Value = "500 ₽", Tone = AmountTone.Negative };
            var plain = new BillLine { Label = "В кассе", Value = "100 ₽" };
            var window = new Window { Content = new StackPanel { Children = { line, plain } } };
            window.Show();

            foreach (ThemeVariant variant in new[] { ThemeVariant.Light, ThemeVariant.Dark })
            {
                window.RequestedThemeVariant = variant;
                window.UpdateLayout();
                Assert.True(window.TryFindResource("Danger", variant, out object? danger));
                Assert.Equal(((ISolidColorBrush)danger!).Color, ValueColor(line));
                Assert.NotEqual(((ISolidColorBrush)danger!).Color, ValueColor(plain));
            }

            window.Close();
        });
    }

    private static Color? ValueColor(BillLine line) =>
        (line.GetVisualDescendants().OfType<TextBlock>().Single(t => t.Name == "PART_Value").Foreground as ISolidColorBrush)?.Color;

    private static string FindRepoRoot()
    {
        string? dir = AppContext.BaseDirectory;
        while (dir is not null && !File.Exists(Path.Combine(dir, "src", "EldeVex.csproj")))
        {
            dir = Path.GetDirectoryName(dir);
        }

        return dir ?? throw new DirectoryNotFoundException("src/EldeVex.csproj not found above " + AppContext.BaseDirectory);
    }
}
