namespace Ionic.Zip
{
  /// <summary>
  /// An enum that provides the various options for handling Zip64 archives, that
  /// is, archives that use extensions to the original zip format, to allow for
  /// large file size, large numbers of entries, and so on.
  /// </summary>
  public enum Zip64Option
  {
    /// <summary>
    /// Ignore any zip64-related aspects when reading or writing a zip file. If
    /// writing the zip file would require the use of zip64 extensions, this
    /// will cause an exception to be thrown. This option is for backwards
    /// compatibility for programs that don't know about zip64 in their zip
    /// format handling code.
    /// </summary>
    Never = 0,
    //    This pair of differently named constants are usable alternatives.
    Default = Never,

    /// <summary>
    /// When writing, use zip64 extensions where necessary for large files or
    /// large archives.
    /// </summary>
    AsNecessary = 1,

    /// <summary>
    /// When writing, always use zip64 extensions.
    /// </summary>
    Always = 2,
  }
}
