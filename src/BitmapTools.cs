/*
 * Copies, alpha-blends, compares and resamples rectangles of pixels by walking raw row pointers,
 * where each row starts at Scan0 plus row index times Stride, so any padding at the end of a row
 * is skipped. The pixel buffers come from RawBitmap objects, from System.Drawing bitmaps locked
 * with LockBits, or from bare pointers. Most routines treat a pixel as one Int32 and a row as
 * Stride / 4 ints; the copy routines size pixels with GetBytesPerPixel instead. Rectangles are
 * clipped first, either by FixRectLimits or by inline checks on the right and bottom edges. Byte
 * copies go through Common.MemCpy, whose delegate is built when Common's static fields are
 * initialised. The overloads that take a Bitmap lock it, wrap the locked memory in a non-owning
 * RawBitmap, call the RawBitmap overload and then unlock it.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace D3DView
{
	public class BitmapTools
	{
		/// <summary>
		/// Copies the whole source, starting at its top-left corner, to rect in the destination.
		/// The size of rect also limits the copy: a 100x50 source copied to (10,10,30,30) moves
		/// only its top-left 30x30 block.
		/// </summary>
		public static RawBitmap CopyBitmap(RawBitmap srcBitmap, RawBitmap dstBitmap, Rectangle rect)
		{
            Rectangle srcRect = new Rectangle(0, 0, srcBitmap.Width, srcBitmap.Height);
            return CopyBitmap(srcBitmap, srcRect, dstBitmap, rect);
		}

        /// <summary>
        /// Copies srcRect row by row to the top-left corner of dstRect and returns dstBitmap. Both
        /// offsets and the row length use the source's bytes per pixel.
        /// </summary>
        unsafe public static RawBitmap CopyBitmap(RawBitmap srcBitmap, Rectangle srcRect, RawBitmap dstBitmap, Rectangle dstRect)
        {
            // Each rectangle is clipped to its own bitmap first, and the source is then shrunk to
            // the destination size, so the block fits both. Example: a 200x100 source with srcRect
            // (150,0,100,100) becomes 50 wide; with dstRect (0,0,40,80) it then becomes 40x80.
            FixRectLimits(srcBitmap, ref srcRect);
            FixRectLimits(dstBitmap, ref dstRect);
            FixRectLimits(ref srcRect, dstRect);

            IntPtr ptr1 = dstBitmap.Scan0;
            IntPtr ptr2 = srcBitmap.Scan0;
            int bpp = GetBytesPerPixel(srcBitmap.PixelFormat);

            Int32* scan1 = (Int32*)ptr1.ToPointer(); // we have to use pointer arithmetics outside of "fixed(){}" blocks
            Int32* scan2 = (Int32*)ptr2.ToPointer();
            
            // Byte offset of the first pixel is Y * Stride + X * bpp. With a stride of 400, X =
            // 10, Y = 2 and bpp = 4, that is 840.
            byte* pDst = (byte*)scan1 + (dstRect.Y * dstBitmap.Stride + dstRect.X * bpp);
            byte* pSrc = (byte*)scan2 + (srcRect.Y * srcBitmap.Stride + srcRect.X * bpp);

            int count = srcRect.Width * bpp;
            // count is zero when the clipped width is zero or when the source format is not one
            // that GetBytesPerPixel knows, because bpp is then 0; nothing is copied in either
            // case.
            if (count == 0) return dstBitmap;
            for (int i = 0; i < srcRect.Height; i++)
                Common.MemCpy(&pDst[i * dstBitmap.Stride],
                                &pSrc[i * srcBitmap.Stride],
                                count);

            return dstBitmap;
        }

		/// <summary>
		/// Shrinks a to at most b's width and height; the position of a is left as it is.
		/// </summary>
		public static void FixRectLimits(ref Rectangle a, Rectangle b)
		{
			a.Width = Math.Min(a.Width, b.Width);
			a.Height = Math.Min(a.Height, b.Height);
		}

		/// <summary>
		/// Only the right and bottom edges are trimmed to the bitmap; X and Y are left as given.
		/// </summary>
		public static void FixRectLimits(RawBitmap bmp, ref Rectangle rect)
		{
			if (rect.X + rect.Width > bmp.Width)
				rect.Width = bmp.Width - rect.X;
			if (rect.Y + rect.Height > bmp.Height)
				rect.Height = bmp.Height - rect.Y;
		}

        /// <summary>
        /// Any format not listed returns 0. CopyBitmap then copies nothing, and the RawBitmap
        /// allocating constructor gets a stride of 0.
        /// </summary>
        public static int GetBytesPerPixel(PixelFormat format)
        {
            switch (format)
            {
                case PixelFormat.Format24bppRgb: return 3;
                case PixelFormat.Format32bppArgb: return 4;
                case PixelFormat.Format32bppPArgb: return 4;
                case PixelFormat.Format32bppRgb: return 4;
                default: return 0;
            }
        }

        /// <summary>
        /// Draws the source over the destination using the source alpha, only when both bitmaps are
        /// 32bpp ARGB; any other pair throws after clipping.
        /// </summary>
        unsafe public static RawBitmap DrawBitmap(RawBitmap srcBitmap, Rectangle srcRect, RawBitmap dstBitmap, Rectangle dstRect)
        {
            FixRectLimits(srcBitmap, ref srcRect);
            FixRectLimits(dstBitmap, ref dstRect);
            FixRectLimits(ref srcRect, dstRect);

            if ((srcBitmap.PixelFormat == PixelFormat.Format32bppArgb)
                && (dstBitmap.PixelFormat == PixelFormat.Format32bppArgb))
            {
                IntPtr ptr1 = dstBitmap.Scan0;
                IntPtr ptr2 = srcBitmap.Scan0;
                int bpp = GetBytesPerPixel(srcBitmap.PixelFormat);

                void* scan1 = ptr1.ToPointer(); // we have to use pointer arithmetics outside of "fixed(){}" blocks
                void* scan2 = ptr2.ToPointer();

                byte* pDst = (byte*)scan1 + (dstRect.Y * dstBitmap.Stride + dstRect.X * bpp);
                byte* pSrc = (byte*)scan2 + (srcRect.Y * srcBitmap.Stride + srcRect.X * bpp);

                for (int y = 0; y < srcRect.Height; y++)
                {
                    byte* src = &pSrc[y * srcBitmap.Stride];
                    byte* dst = &pDst[y * dstBitmap.Stride];
                    for (int x = 0; x < srcRect.Width; x++)
                    {
                        // In 32bpp ARGB memory the bytes run B, G, R, A, so src[3] is the source
                        // alpha. Example: alpha 128 gives k ≈ 0.502, so a destination byte of 200
                        // under a source byte of 0 becomes 99.
                        double k = src[3] / 255.0;
                        for (int i = 0; i < 3; i++)
                        {
                            *dst = (byte)((*dst++) * (1 - k) + (*src++) * k);
                        }
                        // Steps past the alpha byte of both pixels; the destination alpha is left
                        // unchanged.
                        dst++;
                        src++;
                    }
                }
            }
            else
            {
                throw new NotSupportedException("Pixel format not supported!");
            }
            return dstBitmap;
        }


		/// <summary>
		/// Returns the largest size with the source's aspect ratio that fits inside aDestSize, with
		/// the result truncated to whole pixels. Example: dest 800x600 (ratio 1.333) and source
		/// 1920x1080 (ratio 1.778) give 800x450; a 600x800 source gives 450x600.
		/// </summary>
		public static Size GetRefittedSize(Size aDestSize, Size aSourceSize)
		{
			if (aDestSize.Equals(aSourceSize))
				return aDestSize;
			Size result = new Size(0, 0);

			double k1 = ((double)aDestSize.Width / aDestSize.Height);
			double k2 = ((double)aSourceSize.Width / aSourceSize.Height);
			// A wider destination ratio means the height is the limit; otherwise the width is the
			// limit.
			if (k1 > k2)
			{
				result.Height = aDestSize.Height;
				result.Width = (int)(aDestSize.Height * k2);
			}
			else
			{
				result.Width = aDestSize.Width;
				result.Height = (int)(aDestSize.Width * (1.0 / k2));
			}
			return result;
		}

		/// <summary>
		/// Compares rect in two buffers that share one stride and one image size, one row at a time
		/// with memcmp, and returns true at the first row that differs.
		/// </summary>
		unsafe public static bool HasChangedNative(byte* scan1, byte* scan2, int stride, Size imageSize, Rectangle rect, int bytesPerPixel)
		{
			if (rect.Y + rect.Height > imageSize.Height)
				rect.Height = imageSize.Height - rect.Y;
			if (rect.X + rect.Width > imageSize.Width)
				rect.Width = imageSize.Width - rect.X;
			int count = rect.Width * bytesPerPixel;
			int height = rect.Height;
			int startY = rect.Y;
			int startX = rect.X * bytesPerPixel;

			byte* ptr1, ptr2;
			int finishY = stride * (startY + height);
			// j is the byte offset of each row start. With startY = 2, a height of 3 and a stride
			// of 400, j takes the values 800, 1200 and 1600, and the loop stops at 2000.
			for (int j = startY * stride; j < finishY; j += stride)
			{
				ptr1 = &scan1[j + startX];
				ptr2 = &scan2[j + startX];
				if (Common.memcmp(ptr1, ptr2, count) != 0)
					return true;
			}
			return false;
		}

		/// <summary>
		/// Same comparison as HasChangedNative, but done pixel by pixel in 32-bit units: each pixel
		/// is one Int32 and rows are stride / 4 ints apart.
		/// </summary>
		unsafe public static bool HasChanged(byte* scan1, byte* scan2, int stride, Size imageSize, Rectangle rect, int bytesPerPixel)
		{
			if (rect.Y + rect.Height > imageSize.Height)
				rect.Height = imageSize.Height - rect.Y;
			if (rect.X + rect.Width > imageSize.Width)
				rect.Width = imageSize.Width - rect.X;
			int count = rect.Width;
			int height = rect.Height;
			int startY = rect.Y;
			int startX = rect.X;

			Int32* ptr1 = (Int32*)scan1;
			Int32* ptr2 = (Int32*)scan2;

			Int32* cptr1, cptr2;

			int clipWidth = stride / 4;
			int finishY = clipWidth * (startY + height);
			for (int j = startY * clipWidth; j < finishY; j += clipWidth)
			{
				cptr1 = &ptr1[j + startX];
				cptr2 = &ptr2[j + startX];
				for(int i = 0; i < count; ++i)
					if ( *cptr1++ != *cptr2++ )
						return true;
			}
			return false;
		}

		/// <summary>
		/// Compares rect in two bitmaps of equal size by locking only that rectangle in each, so
		/// each Scan0 points at the rectangle's top-left corner. Bitmaps of different sizes throw
		/// InvalidDataException.
		/// </summary>
		unsafe public static bool HasChangedSlow(Bitmap bmp1, Bitmap bmp2, Rectangle rect)
		{
			if (bmp1.Size != bmp2.Size)
				throw new InvalidDataException("Bitmaps aren't equal in size");

			if (rect.Y + rect.Height > bmp1.Height)
				rect.Height = bmp1.Height - rect.Y;
			if (rect.X + rect.Width > bmp1.Width)
				rect.Width = bmp1.Width - rect.X;

			BitmapData data1 = bmp1.LockBits(rect, ImageLockMode.ReadOnly, bmp1.PixelFormat);
			BitmapData data2 = bmp2.LockBits(rect, ImageLockMode.ReadOnly, bmp2.PixelFormat);

			// The early return inside the loop still runs the finally block, so both bitmaps are
			// unlocked on every path.
			try
			{
				Int32* ptr1 = (Int32*)data1.Scan0.ToPointer();
				Int32* ptr2 = (Int32*)data2.Scan0.ToPointer();

				int clipWidth1 = data1.Stride / 4;
				int clipWidth2 = data2.Stride / 4;

				int ySize = rect.Height;
				int xSize = rect.Width;

				for (int y = 0; y < ySize; ++y)
				{
					int start1 = y * clipWidth1;
					int start2 = y * clipWidth2;

					for (int x = 0; x < xSize; ++x)
						if (ptr1[start1 + x] != ptr2[start2 + x])
							return true;
				}
			}
			finally
			{
				bmp1.UnlockBits(data1);
				bmp2.UnlockBits(data2);
			}
			return false;
		}

        /// <summary>
        /// Point-samples the source: destination pixel (x, r) takes source pixel (2x, 2r). The
        /// destination size drives the loops, so the source must be at least twice as large in each
        /// direction.
        /// </summary>
        unsafe public static void ShrinkBitmapBy2Slow(Bitmap source, Bitmap destination)
        {
            BitmapData data1 = source.LockBits(new Rectangle(0, 0, source.Width, source.Height), ImageLockMode.ReadOnly, source.PixelFormat);
            BitmapData data2 = destination.LockBits(new Rectangle(0, 0, destination.Width, destination.Height), ImageLockMode.WriteOnly, destination.PixelFormat);

            int width = destination.Width; int height = destination.Height;

            Int32* scan0 = (Int32*)data1.Scan0;
            Int32* scan1 = (Int32*)data2.Scan0;

            int clipWidth1 = data1.Stride / 4;
            int clipWidth2 = data2.Stride / 4;

            // Loop bounds are counted in Int32 units: y advances one destination row and start0
            // advances two source rows.
            int ySize = height * clipWidth2;
            int xSize = width;

            int xClipSize = clipWidth1 * 2;
            int bottomClip = ySize;

            int start0 = 0;
            for (int y = 0; y < bottomClip; y += clipWidth2)
            {
                for (int x = 0, pos = 0; x < xSize; ++x, pos += 2)
                    scan1[y + x] = scan0[start0 + pos];
                start0 += xClipSize;

            }
            destination.UnlockBits(data2);
            source.UnlockBits(data1);
        }
		
		/// <summary>
		/// The RawBitmap wraps the locked memory without copying it, so it must not be used after
		/// UnlockBits.
		/// </summary>
		public static void ResizeBitmapQuick(Bitmap source, RawBitmap destination)
        {
			BitmapData data1 = source.LockBits(new Rectangle(0, 0, source.Width, source.Height), ImageLockMode.ReadOnly, source.PixelFormat);
			ResizeBitmapQuick(new RawBitmap(data1.Width, data1.Height, data1.Stride, data1.PixelFormat, data1.Scan0), destination);
            source.UnlockBits(data1);
        }

        /// <summary>
        /// Nearest-neighbour resize of 32-bit pixels: destination pixel (x, r) takes source pixel
        /// (floor(x * dWidth), floor(r * dHeight)). Example: going from 640 to 200 wide gives
        /// dWidth = 3.2, so x = 3 reads source column 9.
        /// </summary>
        unsafe public static void ResizeBitmapQuick(RawBitmap source, RawBitmap destination)
        {
            int destWidth = destination.Width; int destHeight = destination.Height;
            double dWidth = (double)source.Width / destWidth; double dHeight = (double)source.Height / destHeight;

            Int32* scan0 = (Int32*)source.Scan0;
            Int32* scan1 = (Int32*)destination.Scan0;

            // The column offsets are the same for every row, so they are computed once instead of
            // once per pixel.
            int[] ptrOffsets = new int[destWidth];
            for (int i = 0; i < destWidth; i++)
                ptrOffsets[i] = (int)(i * dWidth);

            int clipWidth1 = source.Stride / 4;
            int clipWidth2 = destination.Stride / 4;

            int ySize = destHeight * clipWidth2;

            int row = 0;
            for (int y = 0; y < ySize; y += clipWidth2)
            {
                Int32* ptr1 = &scan1[y];
                Int32* ptr2 = &scan0[(int)(row * dHeight) * clipWidth1];
                for (int x = 0; x < destWidth; x++)
                    *ptr1++ = ptr2[ptrOffsets[x]];
                row++;
            }
        }

        unsafe public static void ResizeBitmapBilinear(Bitmap source, RawBitmap destination)
        {
            BitmapData data1 = source.LockBits(new Rectangle(0, 0, source.Width, source.Height), ImageLockMode.ReadOnly, source.PixelFormat);
			ResizeBitmapBilinear(new RawBitmap(data1.Width, data1.Height, data1.Stride, data1.PixelFormat, data1.Scan0), destination);
            source.UnlockBits(data1);
        }

        /// <summary>
        /// Bilinear blend of the four neighbouring 32-bit pixels, done separately per byte, alpha
        /// included. The left (upper) pixel weighs one less the fraction: at x = 2.25, k2 = 0.75
        /// goes to the left pixel and 0.25 to the right one.
        /// </summary>
        unsafe public static void ResizeBitmapBilinear(RawBitmap source, RawBitmap destination)
        {
            int destWidth = destination.Width; int destHeight = destination.Height;

            int sourceWidth = source.Width; int sourceHeight = source.Height;

            double dWidth = (double)sourceWidth / destWidth;
            double dHeight = (double)sourceHeight / destHeight;


            Int32* scan0 = (Int32*)source.Scan0;
            Int32* scan1 = (Int32*)destination.Scan0;

            int[] ptrOffsets = new int[destWidth];
            for (int i = 0; i < destWidth; i++)
                ptrOffsets[i] = (int)(i * dWidth);

            int clipWidth1 = source.Stride / 4;
            int clipWidth2 = destination.Stride / 4;
            for (int i = 0; i < destHeight; i++)
            {
                int start1 = i * clipWidth2;
                // start is the source row at or above the sample point, and y is the exact point.
                // Example: dHeight = 1.5 and i = 3 give y = 4.5, start = 4 and k1 = 0.5.
                int start = (int)(i * dHeight);
                int startPtr = start * clipWidth1;
                double y = i * dHeight;
                for (int j = 0; j < destWidth; j++)
                {
                    double x = j * dWidth;

                    double k1 = 1 - (y - Math.Floor(y));
                    double k2 = 1 - (x - Math.Floor(x));
                    int retColor = 0;

                    int ptrOffset = ptrOffsets[j];
                    // The last source column has no right neighbour, so it is blended with itself.
                    int next = ptrOffset < sourceWidth - 1 ? 1 : 0;
                    byte* ptr1 = (byte*)(&scan0[startPtr + ptrOffset]);
                    byte* ptr2 = (byte*)(&scan0[startPtr + ptrOffset + next]);

                    // The last source row has no row below it, so only the horizontal blend is
                    // applied there.
                    if (start < sourceHeight - 1)
                    {
                        byte* ptr3 = (byte*)(&scan0[startPtr + clipWidth1 + ptrOffset]);
                        byte* ptr4 = (byte*)(&scan0[startPtr + clipWidth1 + ptrOffset + next]);
                        // Each of the four bytes is blended on its own and truncated by the byte
                        // cast, so a pixel's channels never mix with each other.
                        for (int a = 0; a < 4; a++)
                            ((byte*)(&retColor))[a] =
                                (byte)((ptr1[a] * k2 + ptr2[a] * (1 - k2)) * k1
                                      + (ptr3[a] * k2 + ptr4[a] * (1 - k2)) * (1 - k1));
                    }
                    else
                    {
                        for (int a = 0; a < 4; a++)
                            ((byte*)(&retColor))[a] = (byte)(ptr1[a] * k2 + ptr2[a] * (1 - k2));
                    }
                    // start1 is the start of the destination row in Int32 units.
                    scan1[start1 + j] = retColor;
                }
            }
        }

        /// <summary>
        /// Averages each 2x2 block of 4-byte pixels one byte at a time. sourceSize and format are
        /// not read. Each byte is shifted right by 2 before the four are added, so the sum always
        /// fits in a byte, at the cost of low bits: four bytes of value 3 give 0.
        /// </summary>
        unsafe public static void ShrinkBitmapBy2Smooth(void* sourceData, int sourceStride, Size sourceSize, 
            void* destData, int destStride, Size destSize, PixelFormat format)
        {
            int width = destSize.Width;
            int height = destSize.Height;
            byte* src = (byte*)sourceData;
            byte* dest = (byte*)destData;

            int bottomClip = height * destStride;
            // Each destination row uses two source rows, so the source offset advances by two
            // strides.
            int xClipSize = sourceStride * 2;

            int start0 = 0;
            for (int y = 0; y < bottomClip; y += destStride)
            {
                byte* ptr1 = &src[start0];
                byte* ptr2 = &src[start0 + 4];
                byte* ptr3 = &src[start0 + sourceStride];
                byte* ptr4 = &src[start0 + 4 + sourceStride];

                byte* ptr11 = &dest[y];
                for (int x = 0; x < width; x++)
                {
                    for (int a = 0; a < 4; a++)
                        *ptr11++ = (byte)((*ptr1++ >> 2) + (*ptr2++ >> 2) + (*ptr3++ >> 2) + (*ptr4++ >> 2));
                    // The inner loop has already moved each pointer one pixel, so adding 4 moves
                    // it two pixels in all, to the next 2x2 block.
                    ptr1 += 4; ptr2 += 4; ptr3 += 4; ptr4 += 4;
                }

                start0 += xClipSize;

            }
        }

		/// <summary>
		/// Keeps the top-left pixel of each 2x2 block, without averaging, treating pixels as 4
		/// bytes. sourceSize and format are not read.
		/// </summary>
		unsafe public static void ShrinkBitmapBy2Quick(void* sourceData, int sourceStride, Size sourceSize, 
			void* destData, int destStride, Size destSize, PixelFormat format)
        {
            int width = destSize.Width;
            int height = destSize.Height;
            byte* src = (byte*)sourceData;
            byte* dest = (byte*)destData;

            int bottomClip = height * destStride;
            int xClipSize = sourceStride * 2;

            int start0 = 0;
            for (int y = 0; y < bottomClip; y += destStride)
            {
                Int32* ptr1 = (Int32*)(&src[start0]);
                Int32* ptr2 = (Int32*)(&dest[y]);
                for (int x = 0; x < width; x ++)
                {
                    *ptr2++ = *ptr1;
					ptr1 += 2; 
				}

                start0 += xClipSize;

            }
        }

		/// <summary>
		/// Keeps every fourth pixel of every fourth row, treating pixels as 4 bytes; sourceSize and
		/// format are not read.
		/// </summary>
		unsafe public static void ShrinkBitmapBy4Quick(void* sourceData, int sourceStride, Size sourceSize,
			void* destData, int destStride, Size destSize, PixelFormat format)
		{
			int width = destSize.Width;
			int height = destSize.Height;
			byte* src = (byte*)sourceData;
			byte* dest = (byte*)destData;

			int bottomClip = height * destStride;
			int xClipSize = sourceStride * 4;
			
			int start0 = 0;
			for (int y = 0; y < bottomClip; y += destStride)
			{
				Int32* ptr1 = (Int32*)(&src[start0]);
				Int32* ptr2 = (Int32*)(&dest[y]);
				for (int x = 0; x < width; x++)
				{
					*ptr2++ = *ptr1;
					ptr1 += 4;
				}

				start0 += xClipSize;

			}
		}

        /// <summary>
        /// Copies sourceRect into destRect, scaling by nearest neighbour when the clipped sizes
        /// differ. Two cases are handled: a 32bpp ARGB or RGB source to a 32bpp ARGB destination,
        /// and a 24bpp RGB source to a 32bpp ARGB destination. Any other pair of formats leaves the
        /// destination untouched.
        /// </summary>
        unsafe public static void CopyAndResizeBitmap(RawBitmap source, Rectangle sourceRect, RawBitmap dest, Rectangle destRect)
        {
            // The ratios come from the rectangles before clipping, so clipping shortens the area
            // covered without changing the scale. Example: a 100-wide source into a 50-wide
            // destination gives xratio = 2.
            double xratio = (double)sourceRect.Width / destRect.Width;
            double yratio = (double)sourceRect.Height / destRect.Height;

            if (sourceRect.X + sourceRect.Width > source.Width)
                sourceRect.Width = source.Width - sourceRect.X;
            if (sourceRect.Y + sourceRect.Height > source.Height)
                sourceRect.Height = source.Height - sourceRect.Y;
            if (destRect.X + destRect.Width > dest.Width)
                destRect.Width = dest.Width - destRect.X;
            if (destRect.Y + destRect.Height > dest.Height)
                destRect.Height = dest.Height - destRect.Y;

            if ((source.PixelFormat == PixelFormat.Format32bppArgb) || (source.PixelFormat == PixelFormat.Format32bppRgb))
            {
                if (dest.PixelFormat == PixelFormat.Format32bppArgb)
                {
                    Int32* scan1 = (Int32*)source.Scan0 + (sourceRect.Y * (source.Stride / 4) + sourceRect.X);
                    Int32* scan2 = (Int32*)dest.Scan0 + (destRect.Y * (dest.Stride / 4) + destRect.X);

                    // When the clipped sizes match, no resampling is needed and each row is copied
                    // whole.
                    if ((destRect.Width == sourceRect.Width) && (destRect.Height == sourceRect.Height))
                    {
                        int destClipWidth = dest.Stride / 4;
                        int sourceClipWidth = source.Stride / 4;
                        int size = sourceRect.Width * 4;
                        for (int i = 0; i < sourceRect.Height; i++)
                        {
                            Common.MemCpy(&scan2[i * destClipWidth], &scan1[i * sourceClipWidth], size);
                        }
                    }
                    else
                    {
                        int destWidth = destRect.Width; int destHeight = destRect.Height;
                        int[] ptrOffsets = new int[destWidth];
                        for (int i = 0; i < destWidth; i++)
                            ptrOffsets[i] = (int)(i * xratio);

                        for (int dy = 0; dy < destHeight; dy++)
                        {
                            int y2 = dy * (dest.Stride / 4);
                            // y1 is the start of the sampled source row in Int32 units.
                            int y1 = (int)(dy * yratio) * (source.Stride / 4);
                            for (int x = 0; x < destWidth; x++)
                            {
                                scan2[y2 + x] = scan1[y1 + ptrOffsets[x]];
                            }
                        }
                    }
                }
            }
            // ptrOffsets[i] is the byte step from the source pixel sampled for column i - 1 to the
            // one for column i. Example: with xratio = 1.5, the steps for i = 1, 2 and 3 are 3, 6
            // and 3. Index 0 is never read.
            if (source.PixelFormat == PixelFormat.Format24bppRgb && dest.PixelFormat == PixelFormat.Format32bppArgb)
            {
                byte* scan1 = (byte*)source.Scan0 + (sourceRect.Y * source.Stride + sourceRect.X * 3);
                Int32* scan2 = (Int32*)dest.Scan0 + (destRect.Y * (dest.Stride / 4) + destRect.X);
                int destWidth = destRect.Width; int destHeight = destRect.Height;

                int[] ptrOffsets = new int[destWidth];
                for (int i = 0; i < destWidth; i++)
                    ptrOffsets[i] = (int)(i * xratio) * 3 - (int)((i - 1) * xratio) * 3;

                Int32* ptr2;
                byte* ptr1;
                for (int y = 0; y < destHeight; y++)
                {
                    int y2 = y * (dest.Stride / 4);
                    int y1 = (int)(y * yratio) * source.Stride;
                    ptr2 = &scan2[y2];
                    ptr1 = &scan1[y1];
                    // The loop stops one pixel short. The row's last pixel is assembled from its
                    // three bytes rather than read as a four-byte Int32, so no byte past that
                    // pixel is read.
                    for (int x = 0; x < destWidth - 1; x++)
                    {
                        // 24-bit pixels carry no alpha, so each one is made opaque.
                        *ptr2++ = *((Int32*)ptr1) | unchecked((int)0xFF000000);
                        ptr1 += ptrOffsets[x + 1];

                    }
                    *ptr2 = *ptr1 + (ptr1[1] << 8) + (ptr1[2] << 16) | unchecked((int)0xFF000000);
                }
            }
        }

        /// <summary>
        /// Copies Stride × Height bytes of the source in one block. The destination must hold at
        /// least that many bytes and use the same row layout for the pixels to land in place.
        /// </summary>
        unsafe public static void CopyBitmap(RawBitmap source, RawBitmap destination)
        {
            Common.MemCpy((void*)destination.Scan0, (void*)source.Scan0, source.Stride * source.Height);
        }


        /// <summary>
        /// Rows are copied for the bitmap's height, so the destination needs at least that many
        /// rows.
        /// </summary>
        unsafe public static void CopyBitmap(Bitmap source, RawBitmap destination)
        {
			BitmapData data1 = source.LockBits(new Rectangle(0, 0, source.Width, source.Height), ImageLockMode.ReadOnly, source.PixelFormat);

			// The bitmap pads each row to four bytes, so the rows are copied one by one.
			for (int y = 0; y < data1.Height; y++)
				Common.MemCpy((byte*)destination.Scan0 + y * destination.Stride, (byte*)data1.Scan0 + y * data1.Stride, Math.Min(destination.Stride, data1.Stride));

			source.UnlockBits(data1);
        }

	}
}
