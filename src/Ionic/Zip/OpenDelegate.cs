using System;
using System.IO;

namespace Ionic.Zip
{
  /// <summary>
  /// Delegate in which the application opens the stream for the named entry.
  /// </summary>
  public delegate Stream OpenDelegate(string entryName);
}
