// Stand-in for SharpGIS's GZip library for the phone (SharpGIS.ZLib.GZipStream, a decompressing
// stream), handed on to System.IO.Compression; plus a placeholder for the namespace SharpGIS, which a
// file imports without using its types.
using System.IO;
using System.IO.Compression;

namespace SharpGIS
{
    /// <summary>Placeholder: the namespace is imported, none of its types are used.</summary>
    public static class NamespacePlaceholder
    {
    }
}

namespace SharpGIS.ZLib
{
    public class GZipStream : System.IO.Compression.GZipStream
    {
        public GZipStream(Stream stream)
            : base(stream, CompressionMode.Decompress)
        {
        }
    }
}
