namespace Zennorio.DDAR.PakFormat
{
    /// <summary>
    /// Outcome of reading one .pak entry. Every member needs its own value, because the entry
    /// statistics key a dictionary by them.
    /// </summary>
    public enum EntryError
    {
        None = 0,
        /// <summary>
        /// The chunk holding the entries could not be decompressed; one entry stands for it.
        /// </summary>
        ChunkCorrupt = 1,
        /// <summary>
        /// The MessagePack item is not a valid [tick, tag, data(, crc)] entry.
        /// </summary>
        ToParsingError = 2,
        /// <summary>
        /// The MessagePack data itself could not be read.
        /// </summary>
        MsgPackError = 3,
        /// <summary>
        /// The entry data could not be parsed into the frame its tag names.
        /// </summary>
        ParsingError = 4,
        /// <summary>
        /// The file holds no RTCC or NMEA entry to derive timestamps from.
        /// </summary>
        NoTimestamp = 5,
    }
}
