namespace SqlSage.Contracts
{
    /// <summary>
    /// Classification of a SQL statement for gating execution.
    /// </summary>
    public enum SqlClass
    {
        /// <summary>Runs immediately without confirmation.</summary>
        ReadOnly,
        /// <summary>Requires explicit user confirmation.</summary>
        Mutating,
        /// <summary>Requires explicit user confirmation.</summary>
        Schema,
        /// <summary>Anything the classifier can't confidently place.
        /// Requires explicit user confirmation.</summary>
        Unsafe
    }
}
