using System.Text;


namespace Encoder
{
    /// <summary>
    /// Mutable state carried between encode calls, so one image can be fed in several chunks; the
    /// constructor replaces pOutBuffer with the caller's array.
    /// </summary>
    public class _ENCODER
    {
        public int run;         /* Save the number of consecutive repeated pixels. */
        public int bad_run;

        public ushort width, height;
        public int iOffset;    /* The offset of the last encoded data. */

        public byte bpp;
        public byte colorspace; /*RGB colorspace*/
        public byte extra_pixel;
        public byte prev_op;
        public int pOutBufferPtr;   /* pointer to buffer*/
        public int pOutPtr;         /* output pointer, next available position*/
        public uint curr_pixel;      /* Current pixel*/
        public uint prev_pixel;      /* Previous pixel*/
        public int iPixelCount;
        public int iOutSize;
        public byte[] pOutBuffer = new byte[1536000];

        /// <summary>
        /// Cache of recently seen 16-bit pixels, but HASH only yields 0..7, so just the first eight
        /// slots are used.
        /// </summary>
        public uint[] index = new uint[64];
    }
}
