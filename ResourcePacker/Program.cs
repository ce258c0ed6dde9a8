using System.IO;
using System.IO.Compression;
using LogisticalApp;

// Usage: ResourcePacker <page> <stored file>. The page is gzip-compressed, then passed through
// FileTransform.FileIn, the reverse of the FileOut-then-Decompress steps in CefSharpSchemeHandler.
var compressed = new MemoryStream();
using (var gzip = new GZipStream(compressed, CompressionMode.Compress))
{
    gzip.Write(File.ReadAllBytes(args[0]));
}
Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(args[1])));
File.WriteAllBytes(args[1], FileTransform.FileIn(compressed.ToArray()));
