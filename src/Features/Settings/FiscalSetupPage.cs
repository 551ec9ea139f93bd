/*
 * Declares display rows for fiscal setup: notices, which block unless marked as warnings, and
 * removal items paired with text and an action title.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using Microsoft.Win32;

using EldeVex.Core.Fiscal;
using EldeVex.Core.Models;
using EldeVex.Core.Services;
using EldeVex.Features.Shell;
using EldeVex.Features.Shift;

namespace EldeVex.Features.Settings;

public sealed record FiscalNoticeRow(string Text, bool IsWarning)
{
    /// <summary>
    /// A notice is either a warning or blocking, so any notice that is not a warning is blocking.
    /// </summary>
    public bool IsBlocking => !IsWarning;
}

public sealed record FiscalRemovalRow(FiscalRemovalDue Due, string Text, string ActionTitle);
