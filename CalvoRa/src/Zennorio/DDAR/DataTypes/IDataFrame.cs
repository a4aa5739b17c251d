namespace Zennorio.DDAR.DataTypes
{
    /// <summary>
    /// A frame parsed from the data of one .pak entry.
    /// </summary>
    public interface IDataFrame
    {
        /// <summary>
        /// Whether the frame passed its own checks (header, checksum, value ranges).
        /// </summary>
        bool IsValid { get; }
    }
}
