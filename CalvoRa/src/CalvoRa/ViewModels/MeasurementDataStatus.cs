namespace CalvoRa.ViewModels
{
    /// <summary>
    /// The outcome of checking the added measurement files.
    /// </summary>
    public enum MeasurementDataStatus
    {
        OK,
        NoOverlap,
        Unusable
    }
}
