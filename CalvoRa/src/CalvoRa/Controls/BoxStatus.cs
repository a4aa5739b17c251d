namespace CalvoRa.Controls
{
    /// <summary>
    /// What an <see cref="IconHeaderBox"/> shows beside its header: nothing, the OK icon, or the
    /// error text.
    /// </summary>
    public enum BoxStatus
    {
        Hidden,
        OK,
        Error
    }
}
