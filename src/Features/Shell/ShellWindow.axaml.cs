/*
 * Refund outcomes are modelled as records that all carry display text, with variants that add task
 * details, plus a row type pairing a fiscal task with preformatted strings.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Interactivity;
using EldeVex.Core.Networking.Dto;
using System.Threading.Tasks;
using System.Net.Http;
using EldeVex.Core.Networking;
using Avalonia.Animation;

namespace EldeVex.Features.Shell;

public abstract record RefundNotice(string Text)
{
    /// <summary>
    /// Shortfall is nullable, so this notice can carry the TaskId without any amount.
    /// </summary>
    public sealed record NotEnough(string Text, string TaskId, long? Shortfall) : RefundNotice(Text);

    public sealed record Done(string Text) : RefundNotice(Text);

    public sealed record Failed(string Text) : RefundNotice(Text);

    /// <summary>
    /// Like NotEnough, and unlike Done and Failed, this variant keeps the TaskId.
    /// </summary>
    public sealed record Unknown(string Text, string TaskId) : RefundNotice(Text);
}

/// <summary>
/// Title and Amount are strings kept beside the raw task.
/// </summary>
public sealed record FiscalRefundRow(FiscalTaskDto Task, string Title, string Amount, bool Unknown);
