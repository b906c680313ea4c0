using System;
using System.IO;

namespace Ionic.Zip
{
  /// <summary>
  /// Delegate in which the application closes the stream for the named entry.
  /// </summary>
  public delegate void CloseDelegate(string entryName, Stream stream);
}
