using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.VisualTree;
using EldeVex.Features.Auth;
using EldeVex.Tests.Backend;
using EldeVex.Tests.DesignSystem;
using Xunit;

namespace EldeVex.Tests.Shell;

public sealed class PairingViewTests
{
    /// <summary>
    /// Digits typed on the keyboard fill the cells, Backspace takes one back, and a sixth digit
    /// sends the code: a code the backend refuses shows its message and the cells start afresh.
    /// </summary>
    [Fact]
    public Task A_typed_wrong_code_shows_the_servers_message_and_clears_the_cells()
        => UiSession.RunAsync(async () =>
        {
            await using var till = await Till.StartAsync(paired: false);
            var model = new PairingViewModel(till.Pairing, till.Instances);
            var window = new Window { Content = new PairingView { DataContext = model } };
            window.Show();

            window.KeyTextInput("12");
            window.KeyPress(Key.Back, RawInputModifiers.None, PhysicalKey.Backspace, null);
            Assert.Equal(["1", "", "", "", "", ""], model.Cells.Select(c => c.Value));
            Assert.True(model.Cells[1].IsCurrent);

            window.KeyTextInput("00000");
            await TestServer.UntilAsync(() => model.ShowError);

            var error = window.GetVisualDescendants().OfType<TextBlock>()
                .Single(t => t.IsEffectivelyVisible && t.Classes.Contains("errorText"));
            Assert.Contains("Код привязки не найден", error.Text);
            Assert.All(model.Cells, c => Assert.Equal("", c.Value));
            Assert.False(till.Auth.IsPaired);
            window.Close();
        });
}
