namespace Ionic.Zip
{
  /// <summary>
  /// When to use an optional archive feature.
  /// </summary>
  public enum ZipOption
  {
    /// <summary>
    /// Default aliases Never, so both compare equal at 0.
    /// </summary>
    Never = 0,
    Default = Never,
    AsNecessary = 1,
    Always = 2,
  }
}
