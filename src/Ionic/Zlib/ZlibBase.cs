using Ionic.Zlib;

namespace Ionic.Zlib
{
  /// <summary>
  /// NeedMore is zero, so a default BlockState means more data is needed.
  /// </summary>
  internal enum BlockState
  {
    NeedMore = 0,        // block not completed, need more input or more output
    BlockDone,           // block flush performed
    FinishStarted,       // finish started, need only more output at next deflate
    FinishDone           // finish done, accept no more input or output
  };

  internal enum DeflateFlavor
  {
    Store,
    Fast,
    Slow
  }
}
