using Ionic.Zlib;

namespace Ionic.Zlib
{
  /// <summary>
  /// A bunch of constants used in the Zlib interface.
  /// </summary>
  public static class ZlibConstants
  {
    /// <summary>
    /// The maximum number of window bits for the Deflate algorithm.
    /// </summary>
    public const int WindowBitsMax = 15; // 32K LZ77 window

    /// <summary>
    /// The default number of window bits for the Deflate algorithm.
    /// </summary>
    public const int WindowBitsDefault = WindowBitsMax;

    /// <summary>
    /// indicates everything is A-OK
    /// </summary>
    public const int Z_OK = 0;

    /// <summary>
    /// Indicates that the last operation reached the end of the stream.
    /// </summary>
    public const int Z_STREAM_END = 1;

    /// <summary>
    /// The operation ended in need of a dictionary.
    /// </summary>
    public const int Z_NEED_DICT = 2;

    /// <summary>
    /// There was an error with the stream - not enough data, not open and readable, etc.
    /// </summary>
    public const int Z_STREAM_ERROR = -2;

    /// <summary>
    /// There was an error with the data - not enough data, bad data, etc.
    /// </summary>
    public const int Z_DATA_ERROR = -3;

    /// <summary>
    /// There was an error with the working buffer.
    /// </summary>
    public const int Z_BUF_ERROR = -5;

    /// <summary>
    /// The size of the working buffer used in the ZlibCodec class.  Defaults to 16k.
    /// </summary>
    public const int WorkingBufferSizeDefault = 16384;

    /// <summary>
    /// The minimum size of the working buffer used in the ZlibCodec class. Currently it is 1024 bytes.
    /// </summary>
    public const int WorkingBufferSizeMin = 1024;

  }

  /// <summary>
  /// Describes how to flush the current deflate operation.
  /// </summary>
  /// <remarks>
  /// The different FlushType values are useful when using a Deflate in a streaming application.
  /// </remarks>
  public enum FlushType
  {
    /// <summary>No flush at all.</summary>
    None,
    /// <summary>Closes the current block, but doesn't flush it to
    /// the output.
    /// </summary>
    Partial,

    /// <summary>
    /// Use this during compression to specify that all pending output should be
    /// flushed to the output buffer and the output should be aligned on a byte
    /// boundary.  You might use this in a streaming communication scenario, so that
    /// the decompressor can get all input data available
    /// so far.  When using this with a ZlibCodec, <c>AvailableBytesIn</c> will
    /// be zero after the call if enough output space has been provided
    /// before the call.  Flushing will degrade compression and so it should be
    /// used only when necessary.
    /// </summary>
    Sync,

    /// <summary>
    /// Use this during compression to specify that all output should be flushed, as
    /// with <c>FlushType.Sync</c>, but also, the compression state should be reset
    /// so that decompression can restart from this point if previous compressed
    /// data has been damaged or if random access is desired.  Using
    /// <c>FlushType.Full</c> too often can significantly degrade the compression.
    /// </summary>
    Full,

    /// <summary>Signals the end of the compression/decompression stream.</summary>
    Finish,
  }

  /// <summary>
  /// The compression level to be used when using a DeflateStream or ZlibStream with CompressionMode.Compress.
  /// </summary>
  public enum CompressionLevel
  {
    /// <summary>
    /// None means that the data will be simply stored, with no change at all.
    /// If you are producing ZIPs for archive purposes, this option is recommended when
    /// packing files that are already compressed.
    /// </summary>
    None = 0,
    /// <summary>
    /// same as None. (For this enum, None and Level0 are equivalent.)
    /// </summary>
    Level0 = 0,

    /// <summary>
    /// The fastest compression method, but results in the lowest compression.
    /// </summary>
    BestSpeed = 1,

    /// <summary>
    /// same as BestSpeed (For this enum, BestSpeed and Level1 are equivalent.)
    /// </summary>
    Level1 = 1,
    /// <summary>
    /// A little slower, a little better, as compression levels go.
    /// Same as Level2.
    /// </summary>
    Level2 = 2,
    /// <summary>
    /// A little slower, a little better, as compression levels go.
    /// Same as Level3.
    /// </summary>
    Level3 = 3,
    /// <summary>
    /// A little slower, a little better, as compression levels go.
    /// Same as Level4.
    /// </summary>
    Level4 = 4,
    /// <summary>
    /// A little slower than level 4, but with better compression.
    /// </summary>
    Level5 = 5,

    /// <summary>
    /// The default compression level, with a good balance of speed and compression efficiency.
    /// The same as Level6.
    /// </summary>
    Default = Level6,

    /// <summary>
    /// A good tradeoff between speed and compression.
    /// Same as Default.
    /// </summary>
    Level6 = 6,

    /// <summary>
    /// Pretty good compression!
    /// Same as Level7.
    /// </summary>
    Level7 = 7,

    /// <summary>
    /// Better compression than Level7!
    /// </summary>
    Level8 = 8,

    /// <summary>
    /// The "best" compression, where best means greatest reduction in size of the input data stream.
    /// This is also the slowest compression.
    /// </summary>
    BestCompression = 9,

    /// <summary>
    /// same as BestCompression. (For this enum, BestCompression and Level9 are equivalent.)
    /// </summary>
    Level9 = 9,
  }

  /// <summary>
  /// Describes options for how the compression algorithm is executed.  Different strategies
  /// work better on different sorts of data.  The strategy parameter can affect the compression
  /// ratio and the speed of compression but not the correctness of the compresssion.
  /// </summary>
  public enum CompressionStrategy
  {
    /// <summary>
    /// The default strategy is probably the best for normal data.
    /// </summary>
    Default = 0,

    /// <summary>
    /// The <c>Filtered</c> strategy is intended to be used most effectively with data produced by a
    /// filter or predictor.  By this definition, filtered data consists mostly of small
    /// values with a somewhat random distribution.  In this case, the compression algorithm
    /// is tuned to compress them better.  The effect of <c>Filtered</c> is to force more Huffman
    /// coding and less string matching; it is a half-step between <c>Default</c> and <c>HuffmanOnly</c>.
    /// </summary>
    Filtered = 1,

    /// <summary>
    /// Using <c>HuffmanOnly</c> will force the compressor to do Huffman encoding only, with no
    /// string matching.
    /// </summary>
    HuffmanOnly = 2,
  }

  /// <summary>
  /// An enum to specify the direction of transcoding - whether to compress or decompress.
  /// </summary>
  public enum CompressionMode
  {
    /// <summary>
    /// Used to specify that the stream should compress the data.
    /// </summary>
    Compress = 0,

    /// <summary>
    /// Used to specify that the stream should decompress the data.
    /// </summary>
    Decompress = 1,
  }

  /// <summary>
  /// No member is zero, so a default-initialized ZlibStreamFlavor matches none of the named
  /// flavors.
  /// </summary>
  internal enum ZlibStreamFlavor { ZLIB = 1950, DEFLATE = 1951, GZIP = 1952 }
}
