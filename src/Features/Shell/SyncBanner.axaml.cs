using Avalonia.Controls;
using EldeVex.DesignSystem;

namespace EldeVex.Features.Shell;

/// <summary>
/// Баннер очереди оффлайн-синка — <see cref="NoticeBand"/> с классом
/// <c>sync</c>. Два сценария: неотправленные оффлайн-чеки (класс
/// <c>offline</c>) и failed/stuck синк (класс <c>failed</c>). Иконка и тон
/// задаются стилями в разметке: sync — предупреждение, failed и offline —
/// опасность.
///
/// Action-кнопки — текстовые bandAction: «Повторить» перепроверяет синк,
/// «Отправить» запускает немедленный прогон очереди.
/// </summary>
public partial class SyncBanner : UserControl
{
    /// <summary>
    /// No DataContext is set here, so it must be inherited from the parent and be a
    /// SyncStatusViewModel for the compiled bindings.
    /// </summary>
    public SyncBanner()
    {
        InitializeComponent();
    }
}
