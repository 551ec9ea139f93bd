namespace EldeVex.Features.Menu;

using Avalonia.Controls;
using Avalonia.Threading;

public partial class MenuView : UserControl
{
    public MenuView()
    {
        InitializeComponent();
        this.Loaded += (_, _) =>
        {
            if (MenuSearchBox is { } target)
            {
                // Posted at Background priority so focus runs after higher-priority queued UI
                // work.
                Dispatcher.UIThread.Post(() => target.Focus(), DispatcherPriority.Background);
            }
        };
    }
}
