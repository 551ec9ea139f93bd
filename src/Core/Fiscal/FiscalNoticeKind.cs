namespace EldeVex.Core.Fiscal;

/// <summary>Предупреждение о состоянии ФР (см. <see cref="FiscalStatusChecks.Notices"/>).</summary>
public enum FiscalNoticeKind
{
    NotRegistered,
    Blocked,
    FnExpired,
    FnExpiresSoon,
    CoverOpen,
    NoPaper,
    ShiftExpired,
    ShiftExpiresSoon,
    OfdQueue,
    NoConnection,
}
