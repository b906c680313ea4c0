namespace Ionic.Zip
{
  /// <summary>
  /// The encryption used for an entry.
  /// </summary>
  public enum EncryptionAlgorithm
  {
    /// <summary>No encryption.</summary>
    None = 0,

    /// <summary>The traditional PKZip encryption.</summary>
    PkzipWeak = 1,

    /// <summary>An encryption that is not supported.</summary>
    Unsupported = 4,
  }
}
