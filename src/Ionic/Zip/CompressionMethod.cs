namespace Ionic.Zip
{
  /// <summary>
  /// The method used to compress an entry.
  /// </summary>
  public enum CompressionMethod
  {
    /// <summary>No compression, the data is stored.</summary>
    None = 0,

    /// <summary>The Deflate method.</summary>
    Deflate = 8,
  }
}
