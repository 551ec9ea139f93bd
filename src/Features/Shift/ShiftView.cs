/*
 * A user control whose only work is loading its paired XAML markup when it is constructed.
 */
using System.Runtime.CompilerServices;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using EldeVex.Services;

namespace EldeVex.Features.Shift;

public partial class ShiftView : UserControl
{
    public ShiftView() { InitializeComponent(); }
    private void InitializeComponent() { AvaloniaXamlLoader.Load(this); }
}
