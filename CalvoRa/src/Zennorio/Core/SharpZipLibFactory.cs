/*
 * Creates ZIP readers and writers that take ownership of the given stream and dispose it when they
 * are disposed.
 */
using System.IO;

namespace Zennorio.Core {

    public class SharpZipLibFactory : IZipFactory {
        public static readonly SharpZipLibFactory Default = new SharpZipLibFactory();

        public IZipReader ReadFrom(Stream stream) {
            return new SharpZipLibReader(stream);
        }

        public IZipWriter WriteTo(Stream stream) {
            return new SharpZipLibWriter(stream);
        }
    }
}
