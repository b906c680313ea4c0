namespace Ionic.Zip
{
  /// <summary>
  /// What to do when an extracted file already exists on disk.
  /// </summary>
  public enum ExtractExistingFileAction
  {
    /// <summary>Throw an exception.</summary>
    Throw = 0,

    /// <summary>Overwrite the existing file without asking.</summary>
    OverwriteSilently = 1,

    /// <summary>Keep the existing file.</summary>
    DoNotOverwrite = 2,

    /// <summary>Raise the extract progress event and let the handler decide.</summary>
    InvokeExtractProgressEvent = 3,
  }
}
