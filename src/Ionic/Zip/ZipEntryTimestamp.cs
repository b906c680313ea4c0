using System;

namespace Ionic.Zip
{
  /// <summary>
  /// The kinds of timestamps stored for an entry.
  /// </summary>
  [Flags]
  public enum ZipEntryTimestamp
  {
    /// <summary>
    /// Values are single bits that combine with OR, e.g. DOS | Unix gives 5.
    /// </summary>
    None = 0,
    DOS = 1,
    Windows = 2,
    Unix = 4,
    InfoZip1 = 8,
  }
}
