/*
 * Holds one chunk of a .PAK file: its start and footer positions, its decompressed payload and the
 * error found while reading it, with InvalidFooterIndex fixed at 0.
 */
namespace Zennorio.DDAR.PakFormat
{
    public readonly struct PakChunk
    {
        public const int InvalidFooterIndex = 0;

        public PakChunk(int startIndex, int footerIndex, byte[] uncompressedPayload, ChunkError error = ChunkError.None)
        {
            StartIndex = startIndex;
            FooterIndex = footerIndex;
            UncompressedPayload = uncompressedPayload;
            Error = error;
        }

        public int StartIndex { get; }
        public int FooterIndex { get; }
        public byte[] UncompressedPayload { get; }
        public ChunkError Error { get; }
    }
}
