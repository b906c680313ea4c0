namespace Ionic.Zip
{
  /// <summary>
  /// An enum that specifies the action to take, when adding a file to a zip
  /// file, or when retrieving a directory in the file system.
  /// </summary>
  internal enum AddOrUpdateAction
  {
    /// <summary>
    /// Specifies that when selecting files to add to an archive, any files
    /// that would be added should be "added" to the archive.  If the file
    /// already exists in the archive, it should not be "updated".  Instead,
    /// it should be ignored. Use this value when you are creating a fresh
    /// zip archive from the files on disk.
    /// </summary>
    AddOnly = 0,

    /// <summary>
    /// Specifies that when selecting files to add to the archive, any files
    /// that would be added should be "added" to the archive.  If the file
    /// already exists in the archive, it should be "updated", regardless of
    /// the file timestamps. Use this if you are not sure if every file on
    /// the disk is also present in the zip archive.
    /// </summary>
    AddOrUpdate,
  }
}
