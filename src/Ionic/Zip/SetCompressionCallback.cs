using System;
using Ionic.Zlib;

namespace Ionic.Zip
{
  /// <summary>
  /// Delegate that picks the compression level for a file being added to an archive.
  /// </summary>
  public delegate CompressionLevel SetCompressionCallback(string localFileName, string fileNameInArchive);
}
