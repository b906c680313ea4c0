/*
 * Compresses 16-bit pixels into a byte stream behind a 10-byte header, keeping its state in pState
 * so that encode can be called on successive chunks of one image. The constructor writes the
 * header into the caller's buffer and sets the pixel total. Each encode call copies the state into
 * locals, emits run, hash-pair, small-difference and literal codes, and writes the state back.
 * Consuming the last pixel flushes any pending run and sets the size get_output_size reports.
 * encode returns 1 when the image is done, 0 when more pixels are expected and 6 when output space
 * runs low.
 */
using System;
using System.Text;

namespace Encoder
{
    public class header_tag
    {
        public uint magic;  /* Magic string to identify the fcblock format*/
        public ushort width, height;  /* Image dimensions*/
        public byte bpp;      /* Number of bits sent to lcd panel */
        public byte colorspace;/* Colorspace */
    }


    public class ENCODER
    {
        public _ENCODER pState = new _ENCODER();

        /// <summary>
        /// pOut becomes the output buffer itself, so encoded bytes land directly in the caller's
        /// array; iOutSize bounds how far encode writes.
        /// </summary>
        public ENCODER(ushort iWidth, ushort iHeight, byte iBpp, ref byte[] pOut, int iOutSize)
        {
            header_tag hdr = new header_tag();
            /* 初始化 */
            pState.run = 0;
            pState.bad_run = 0;
            pState.extra_pixel = 0;
            pState.width = iWidth;
            pState.height = iHeight;
            pState.bpp = iBpp;
            pState.pOutPtr = 0;
            pState.pOutBuffer = pOut;
            pState.iOutSize = iOutSize;
            pState.iOffset = 0;
            pState.prev_op = 0xFF;
            // Cast to UInt16 in encode this gives 0, so the first prev pixel is 0x0000 and leading
            // pixels equal to 0 start a run.
            pState.curr_pixel = pState.prev_pixel = 0xFF000000;     //0xFF000000;
            pState.iPixelCount = pState.width * pState.height;

            /* 设置头块 */
            hdr.width = iWidth;
            hdr.height = iHeight;
            hdr.bpp = iBpp;
            hdr.magic = 0x43494C53;   //SLIC

            // Colorspace code from bpp: 24 or more gives 0, 16 gives 4, 8 gives 2, anything else
            // 3.
            if (iBpp >= 24)       //8bit RGB
            {
                hdr.colorspace = 0x00;
            }
            else if (iBpp == 16)     //5-6-5 RGB16
            {
                hdr.colorspace = 0x04;
            }
            else if (iBpp == 8)      //256 color
            {
                hdr.colorspace = 0x02;
            }
            else
            {
                hdr.colorspace = 0x03;
            }
            /* 写入头块 */
            pState.pOutBuffer[3] = (byte)(hdr.magic >> 24);
            pState.pOutBuffer[2] = (byte)(hdr.magic >> 16);
            pState.pOutBuffer[1] = (byte)(hdr.magic >> 8);
            pState.pOutBuffer[0] = (byte)(hdr.magic);

            // The header is little-endian: magic in bytes 0 to 3, width in 4 and 5, height in 6
            // and 7, then bpp and colorspace in 8 and 9.
            pState.pOutBuffer[5] = (byte)(hdr.width >> 8);
            pState.pOutBuffer[4] = (byte)(hdr.width);
            pState.pOutBuffer[7] = (byte)(hdr.height >> 8);
            pState.pOutBuffer[6] = (byte)(hdr.height);
            pState.pOutBuffer[8] = hdr.bpp;
            pState.pOutBuffer[9] = hdr.colorspace;
            pState.pOutPtr += 10;

            // pOutBufferPtr is never set here and stays 0, so the reported size starts at the 10
            // header bytes.
            pState.iOffset = pState.pOutPtr - pState.pOutBufferPtr;
        }


        /// <summary>
        /// Maps an RGB565 value to a slot 0 to 7, weighting blue 1, green 6 and red 12 and keeping
        /// 3 bits: 0xFFFF gives 31 + 378 + 372 = 781, and 781 &amp; 7 = 5. Only the first 8 index
        /// entries are thus used.
        /// </summary>
        public int HASH(UInt16 C)
        {
            return ((C & 0x1F) + ((C >> 5) & 0x3F) * 6 + (C >> 11) * 12) & 7;
        }

        /// <summary>
        /// Encodes iPixelCount pixels from s, two bytes each. State from earlier calls carries a
        /// pending run, the previous pixel, the hash table and possibly one pixel held back from
        /// the last chunk.
        /// </summary>
        public int encode(ref byte[] s, int iPixelCount)
        {
            int bpp;
            int run, iOutLocalPtr, bad_run;
            UInt32 prev_pixel, curr_pixel;
            Int32 j1;
            UInt16 j2, curr, prev;
            Int32 prev_op;
            Int32 iLocalPixelCount;
            Int32 unpack_counter;
            Int32 iOutSizeLimit;
            int hash1, hash2;
            int dr, dg, db;
            Boolean RGB555_spec_add;

            /* Sync up local variables with state variables*/
            run = pState.run;
            iOutLocalPtr = pState.pOutPtr;
            bad_run = pState.bad_run;
            prev_pixel = pState.prev_pixel;
            prev_op = pState.prev_op;
            curr_pixel = pState.curr_pixel;
            // Bytes per pixel; only 2, that is 16 bpp, is encoded, and other sizes encode nothing.
            bpp = pState.bpp >> 3;

            /* Ensure we never try to compress more pixels than available */
            if (iPixelCount > pState.iPixelCount)
            {
                iPixelCount = pState.iPixelCount;
            }
            // Subtracted before encoding, so after a return of 6 the count already excludes this
            // chunk while the other state is not written back.
            pState.iPixelCount -= iPixelCount;

            iLocalPixelCount = iPixelCount * bpp;

            /* Precompute output limit */
            iOutSizeLimit = pState.iOutSize - 5;

            if (bpp == 2)
            {
                j1 = 0; j2 = 0;
                unpack_counter = iLocalPixelCount / 2;
                // Restores a pixel held back by the previous call, if any, and the previous pixel
                // used for runs and differences.
                curr = (UInt16)(pState.curr_pixel);
                prev = (UInt16)(pState.prev_pixel);
                RGB555_spec_add = false;

                // The last call stopped on a pixel still needing a code, since a pair code needs
                // the next pixel; it is encoded first now, with s[0] as its look-ahead.
                if (pState.extra_pixel == 1)
                {
                    pState.extra_pixel = 0;
                    j2 = Convert.ToUInt16((s[2 * j1 + 1] << 8) + s[2 * j1]);
                    // The flag makes the loop skip reading a pixel, the run test and the run flush
                    // for this one pixel.
                    RGB555_spec_add = true; 
                }
                else
                {
                    j2 = 0;
                }
                while (j1 < unpack_counter || RGB555_spec_add == true)
                {
                    if (RGB555_spec_add != true)
                    { 
                        /* Out of output buffer space? A pending run is written ahead of the
                           next pixel: a byte per 1024 pixels and up to 8 more. */
                        if (iOutLocalPtr + ((run > 0) ? (run >> 10) + 8 : 0) >= iOutSizeLimit)
                        {
                            return 6;
                        }

                        // Pixels are read low byte first: bytes 0x34, 0x12 give 0x1234.
                        curr = Convert.ToUInt16((s[2 * j1 + 1] << 8) + s[2 * j1]);

                        j1 = j1 + 1;
                        // Look-ahead read; the last pixel of the chunk has none, and j2 is then
                        // not used.
                        if (j1 < unpack_counter)
                        {
                            j2 = Convert.ToUInt16((s[2 * j1 + 1] << 8) + s[2 * j1]);
                        }
                    }
                    
                    /* 2.1 Check if current pixel = previous pixel*/
                    if ((curr == prev) && (RGB555_spec_add != true))
                    {
                        // Equal pixels only extend the run; nothing is written until a different
                        // pixel arrives or the image ends.
                        run++;
                        prev_op = 0x00;
                    }
                    else
                    {
                        /* 2.1.1 Check if run needs to be written out*/
                        if (RGB555_spec_add != true)
                        {
                            // Runs are written as 0x3E per 1024 pixels, 0x3F per 256, 0x3D per 62,
                            // then one byte of run minus 1 for 1 to 61 left: run 1300 gives 0x3E,
                            // 0x3F and 0x13.
                            while (run >= 0x400)
                            {
                                pState.pOutBuffer[iOutLocalPtr] = 0x3E;
                                iOutLocalPtr++;
                                run -= 0x400;
                            }

                            while (run >= 0x100)
                            {
                                pState.pOutBuffer[iOutLocalPtr] = 0x3F;
                                iOutLocalPtr++;
                                run -= 0x100;
                            }

                            while (run >= 0x3E)
                            {
                                pState.pOutBuffer[iOutLocalPtr] = 0x3D;
                                iOutLocalPtr++;
                                run -= 0x3E;
                            }

                            if (run > 0)
                            {
                                pState.pOutBuffer[iOutLocalPtr] = (byte)(0x00 | ((byte)(run - 1)));
                                iOutLocalPtr++;
                                run = 0;
                            }

                            // A differing pixel that ends the chunk, with more pixels due, is held
                            // back to pair with the next chunk's first pixel; the break also skips
                            // updating prev.
                            if ((j1 == unpack_counter) && (pState.iPixelCount != 0))
                            {
                                pState.extra_pixel = 1;
                                break;
                            }
                        }

                        if (RGB555_spec_add == true)
                        {
                            RGB555_spec_add = false;
                        }

                        // At the chunk's end j2 may hold an earlier pixel, which the j1 <
                        // unpack_counter test below excludes.
                        hash1 = HASH(curr);
                        hash2 = HASH(j2);

                        /* 2.1.2 Check if current pixel is in the last 64 encoded pixels*/
                        if ((pState.index[hash1] == curr) && (pState.index[hash2] == j2) && (j1 < unpack_counter))
                        {

                            // One byte codes two pixels found in their hash slots: 0xC0, the slot
                            // of curr in bits 0 to 2 and the next pixel's slot in bits 3 to 5; the
                            // next pixel is consumed and becomes prev.
                            pState.pOutBuffer[iOutLocalPtr] = (byte)(0xC0 | ((byte)(hash1 | (hash2 << 3))));
                            iOutLocalPtr++;
                            j1++;
                            curr = j2; //继续读取下一个New Pixel
                            prev_op = 0xC0;
                        }
                        else
                        {
                            // A miss stores curr in its slot, replacing any value sharing that
                            // hash.
                            pState.index[hash1] = curr;
                            dr = (curr >> 11) - (prev >> 11);
                            dg = ((curr >> 5) & 0x3F) - ((prev >> 5) & 0x3F);
                            db = (curr & 0x1F) - (prev & 0x1F);

                            /* 2.1.3 Check diff over previous pixel (-3, 2)*/
                            if ((dr > -3) && (dr < 2) && (dg > -3) && (dg < 2) && (db > -3) && (db < 2))
                            {
                                // Each channel difference from -2 to 1 is stored plus 2 in two
                                // bits, red in bits 4 and 5, green in 2 and 3, blue in 0 and 1: dr
                                // 1, dg -2, db 0 gives 0x80 | 0x30 | 0x02 = 0xB2.
                                pState.pOutBuffer[iOutLocalPtr] = (byte)(0x80 | ((byte)((dr + 2) << 4) | ((dg + 2) << 2) | (db + 2)));
                                iOutLocalPtr++;
                                prev_op = 0x80;
                            }
                            else
                            {
                                /* 2.1.4 Check special bad string case */
                                if ((prev_op == 0x40) && (bad_run < 0x40))
                                {
                                    // Consecutive literals share one 0x40 marker, found bad_run *
                                    // 2 + 1 bytes back and incremented per literal, so its low 6
                                    // bits hold the count minus 1, up to 64 literals (0x7F).
                                    bad_run++;
                                    pState.pOutBuffer[iOutLocalPtr] = (byte)(curr);
                                    iOutLocalPtr++;
                                    pState.pOutBuffer[iOutLocalPtr] = (byte)(curr >> 8);
                                    iOutLocalPtr++;
                                    pState.pOutBuffer[iOutLocalPtr + -1 - (bad_run * 2)]++;
                                }
                                else
                                {
                                    /*2.1.5*/
                                    pState.pOutBuffer[iOutLocalPtr] = 0x40;
                                    // Starts a literal group: marker 0x40, then the pixel low byte
                                    // first; later literals extend it while prev_op stays 0x40.
                                    iOutLocalPtr++;
                                    pState.pOutBuffer[iOutLocalPtr] = (byte)(curr);
                                    iOutLocalPtr++;
                                    pState.pOutBuffer[iOutLocalPtr] = (byte)(curr >> 8);
                                    iOutLocalPtr++;
                                    bad_run = 1;
                                    prev_op = 0x40;
                                }
                            }
                        }
                    }

                    /* 2.4 Update previous pixel*/
                    prev = curr;
                }

                /* 4. Check if running out of pixels to compress*/
                if (pState.iPixelCount == 0)
                {
                    // No later pixel will trigger the flush, so the pending run is written here
                    // with the same codes.
                    while (run >= 0x400)
                    {
                        pState.pOutBuffer[iOutLocalPtr] = 0x3E;
                        iOutLocalPtr++;
                        run -= 0x400;
                    }

                    while (run >= 0x100)
                    {
                        pState.pOutBuffer[iOutLocalPtr] = 0x3F;
                        iOutLocalPtr++;
                        run -= 0x100;
                    }

                    while (run >= 0x3E)
                    {
                        pState.pOutBuffer[iOutLocalPtr] = 0x3D;
                        iOutLocalPtr++;
                        run -= 0x3E;
                    }

                    if (run > 0)
                    {
                        pState.pOutBuffer[iOutLocalPtr] = (byte)(0x00 | ((byte)(run - 1)));
                        iOutLocalPtr++;
                        run = 0;
                    }

                    pState.iOffset = iOutLocalPtr - pState.pOutBufferPtr;
                }
                // Saving curr matters when a pixel was held back, since the next call encodes it
                // from curr_pixel.
                pState.curr_pixel = curr;
                pState.prev_pixel = prev;
                pState.pOutPtr = iOutLocalPtr;
                pState.run = run;
                pState.bad_run = bad_run;
                pState.prev_op = (Byte)prev_op;
                return (pState.iPixelCount == 0) ? 1 : 0;
            }
            else
            {
                pState.curr_pixel = curr_pixel;
                pState.prev_pixel = prev_pixel;
                pState.pOutPtr = iOutLocalPtr;
                pState.run = run;
                return (pState.iPixelCount == 0) ? 1 : 0;
            }
        }

        /// <summary>
        /// Gives the header size until encode consumes the last pixel, then the full encoded
        /// length.
        /// </summary>
        public int get_output_size()
        {
            return pState.iOffset;
        }
    }
}
