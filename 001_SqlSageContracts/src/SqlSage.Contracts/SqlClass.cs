namespace SqlSage.Contracts
{
    /// <summary>
    /// Classification of a SQL statement for gating execution.
    /// </summary>
    public enum SqlClass
    {
        /// <summary>Runs immediately without confirmation.</summary>
        Read,
        /// <summary>Requires explicit user confirmation.</summary>
        Write,
        /// <summary>Requires explicit user confirmation.</summary>
        Ddl,
        /// <summary>Anything the classifier can't confidently place.
        /// Requires explicit user confirmation.</summary>
        Unknown
    }
}
