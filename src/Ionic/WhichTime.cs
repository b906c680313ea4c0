/*
 * Selects one of three file timestamps, named atime, mtime and ctime.
 */
using Ionic.Zlib;


namespace Ionic
{
  internal enum WhichTime
  {
    atime,
    mtime,
    ctime,
  }
}
