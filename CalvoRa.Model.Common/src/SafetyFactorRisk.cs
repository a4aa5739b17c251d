namespace CalvoRa.Model.Common
{
    /// <summary>
    /// Represents the risk cathegories for saftey factor.
    /// </summary>
    public enum SafetyFactorRisk
    {
        /// <summary>
        /// Represents a low risck
        /// </summary>
        Low,
        /// <summary>
        /// Represents a medium risk
        /// </summary>
        Moderate,
        /// <summary>
        /// Represents a high risk.
        /// </summary>
        High
    }
}
