namespace Ionic.Zip
{
  /// <summary>
  /// What to do when an error occurs while saving an archive.
  /// </summary>
  public enum ZipErrorAction
  {
    /// <summary>
    /// Throw is zero, so an unset ZipErrorAction selects Throw.
    /// </summary>
    Throw = 0,
    Skip = 1,
    Retry = 2,
    InvokeErrorEvent = 3,
  }
}
