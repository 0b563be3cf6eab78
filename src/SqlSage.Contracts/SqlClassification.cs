/*
 * Pairs a SqlClass with a Reason string, from which the gating decision follows.
 */
namespace SqlSage.Contracts
{
    public sealed class SqlClassification
    {
        public SqlClass Class { get; }
        /// <summary>
        /// Free text, not checked.
        /// </summary>
        public string Reason { get; }

        public SqlClassification(SqlClass cls, string reason)
        {
            Class = cls;
            Reason = reason;
        }

        /// <summary>True unless Class is ReadOnly.</summary>
        public bool RequiresConfirmation => Class != SqlClass.ReadOnly;
    }
}
