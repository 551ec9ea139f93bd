namespace EldeVex.Core.Fiscal
{
    // Discriminated union for the cash-in-drawer due under the fiscal flow.
    // Each of the three states is named explicitly instead of substituting
    // zero for a missing value.
    //
    // `None`        — legacy snapshot before this entity existed.
    // `NotAdded`    — there is nothing to add; carries the amount.
    // `Unconfirmed` — carries the amount AND the ExternalId of the
    //                 record that pairs to it.
    public abstract record FiscalCashDue
    {
        /// <summary>
        /// Private so only the nested records can derive; these three are the only cases a switch
        /// over FiscalCashDue must handle.
        /// </summary>
        private FiscalCashDue() { }

        public sealed record None() : FiscalCashDue;

        public sealed record NotAdded(long Amount) : FiscalCashDue;

        public sealed record Unconfirmed(long Amount, string ExternalId) : FiscalCashDue;
    }
}
