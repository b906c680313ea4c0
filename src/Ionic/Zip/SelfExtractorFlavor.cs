namespace Ionic.Zip
{
  /// <summary>
  /// An enum that specifies a "flavor" of self extractor. These are
  /// options for creating a self-extacting archive.
  /// </summary>
  public enum SelfExtractorFlavor
  {
    /// <summary>
    /// Specifies that the self extractor will be a command-line (console)
    /// application.
    /// </summary>
    ConsoleApplication,

    /// <summary>
    /// Specifies that the self extractor will will be a graphical (Windows forms) application.
    /// </summary>
    WinFormsApplication,
  }
}
