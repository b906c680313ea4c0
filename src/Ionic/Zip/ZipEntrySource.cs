namespace Ionic.Zip
{
  /// <summary>
  /// Where the data of an entry comes from.
  /// </summary>
  public enum ZipEntrySource
  {
    /// <summary>
    /// None is zero, so an unset source reads as None.
    /// </summary>
    None = 0,
    FileSystem = 1,
    Stream = 2,
    ZipFile = 3,
    WriteDelegate = 4,
    JitStream = 5,
    ZipOutputStream = 6,
  }
}
