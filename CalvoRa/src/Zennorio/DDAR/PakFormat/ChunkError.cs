namespace Zennorio.DDAR.PakFormat
{
    /// <summary>
    /// Outcome of reading one chunk of a .pak body. Every member needs its own value, because
    /// the chunk statistics key a dictionary by them.
    /// </summary>
    public enum ChunkError
    {
        None = 0,
        /// <summary>
        /// The footer was not where the chunk sizes said; the chunk was skipped.
        /// </summary>
        FooterNotFound = 1,
        /// <summary>
        /// FastLZ gave no output, too much, or (before v5) too little.
        /// </summary>
        FastLzUnrecoverable = 2,
        /// <summary>
        /// v5 only: FastLZ gave a shorter output than announced, which is used as far as it goes.
        /// </summary>
        FastLzRecovered = 3,
    }
}
