namespace SqlSage.Contracts
{
    /// <summary>
    /// Classifies an ad-hoc SQL string as ReadOnly, Mutating, Schema or Unsafe, which decides
    /// whether a statement runs without confirmation.
    /// </summary>
    public interface ISqlClassifier
    {
        /// <summary>
        /// Every result except ReadOnly has RequiresConfirmation set to true.
        /// </summary>
        SqlClassification Classify(string sql);
    }
}
