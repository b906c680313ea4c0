using System;
using System.IO;

namespace Ionic.Zip
{
  /// <summary>
  /// Delegate in which the application writes the content of the named entry to the given stream.
  /// </summary>
  public delegate void WriteDelegate(string entryName, Stream stream);
}
