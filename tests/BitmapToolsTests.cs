/*
 * xUnit tests for the D3DView pixel routines, which read and write RawBitmap buffers directly
 * through Marshal at the offset y * Stride + x * bytes per pixel. The helpers build 32bpp ARGB
 * inputs from a pixel function, either in unmanaged memory or as a GDI+ Bitmap. Distinct gives
 * every pixel its own opaque value, so a copy from the wrong place shows up. Most expected values
 * come from the same arithmetic the routines must follow: the position is scaled, truncated, and
 * then used to pick or blend pixels.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using Xunit;

namespace D3DView.Tests
{
	public class BitmapToolsTests
	{
		/// <summary>
		/// This is full alpha in the top byte. It needs unchecked because the literal 0xFF000000 is
		/// above int.MaxValue.
		/// </summary>
		const int Opaque = unchecked((int)0xFF000000);

		/// <summary>
		/// A packed 32bpp ARGB RawBitmap whose pixel (x, y) is pixel(x, y).
		/// </summary>
		static RawBitmap Raw(int w, int h, Func<int, int, int> pixel)
		{
			RawBitmap raw = new RawBitmap(w, h, PixelFormat.Format32bppArgb);
			// Each row starts Stride bytes after the previous one, so a pixel sits at the row
			// offset plus 4 bytes per column.
			for (int y = 0; y < h; y++)
				for (int x = 0; x < w; x++)
					Marshal.WriteInt32(raw.Scan0, y * raw.Stride + x * 4, pixel(x, y));
			return raw;
		}

		/// <summary>
		/// The layout matches Raw but returns a Bitmap, for the overloads that take one.
		/// Color.FromArgb unpacks the same ARGB value.
		/// </summary>
		static Bitmap Bmp(int w, int h, Func<int, int, int> pixel)
		{
			Bitmap bmp = new Bitmap(w, h, PixelFormat.Format32bppArgb);
			for (int y = 0; y < h; y++)
				for (int x = 0; x < w; x++)
					bmp.SetPixel(x, y, Color.FromArgb(pixel(x, y)));
			return bmp;
		}

		static int Pixel(RawBitmap raw, int x, int y)
		{
			return Marshal.ReadInt32(raw.Scan0, y * raw.Stride + x * 4);
		}

		/// <summary>
		/// Puts x in the blue byte and y in the green byte, so Distinct(2, 1) is 0xFF000102. Values
		/// stay unique while x and y are below 256.
		/// </summary>
		static int Distinct(int x, int y)
		{
			return Opaque | (y << 8) | x;
		}

		[Fact]
		public void RawBitmap_KeepsPixelsThroughBitmapAndDisposesOnce()
		{
			Bitmap bmp = Bmp(3, 2, Distinct);
			RawBitmap raw = new RawBitmap(bmp);
			Assert.Equal(new Size(3, 2), raw.Size);
			Assert.Equal(Distinct(2, 1), Pixel(raw, 2, 1));
			Bitmap back = raw.ToBitmap();
			for (int y = 0; y < 2; y++)
				for (int x = 0; x < 3; x++)
					Assert.Equal(Distinct(x, y), back.GetPixel(x, y).ToArgb());
			// A second Dispose must not throw, and Scan0 is zero afterwards.
			raw.Dispose();
			raw.Dispose();
			Assert.Equal(IntPtr.Zero, raw.Scan0);

			// The assertion implies rows of 9 bytes with no padding. Pixel (2, 1) starts at byte 9
			// + 6 = 15, and its bytes 150, 160, 170 are read as blue, green, red.
			RawBitmap packed = new RawBitmap(3, 2, PixelFormat.Format24bppRgb);
			for (int i = 0; i < 18; i++)
				Marshal.WriteByte(packed.Scan0, i, (byte)(10 * i));
			Assert.Equal(Color.FromArgb(170, 160, 150).ToArgb(), packed.ToBitmap().GetPixel(2, 1).ToArgb());
		}

		[Fact]
		public void CopyBitmap_PlacesSourceRectangleClippedOnRightAndBottom()
		{
			RawBitmap src = Raw(4, 4, Distinct);
			RawBitmap dst = Raw(4, 4, (x, y) => 0);
			// The 5x5 destination runs past the 4x4 buffer. Only columns 2 to 3 and rows 1 to 3
			// are written, with no scaling, so dst(x, y) = src(x - 1, y).
			BitmapTools.CopyBitmap(src, new Rectangle(1, 1, 3, 3), dst, new Rectangle(2, 1, 5, 5));
			for (int y = 0; y < 4; y++)
				for (int x = 0; x < 4; x++)
				{
					bool inside = x >= 2 && y >= 1;
					Assert.Equal(inside ? Distinct(x - 1, y) : 0, Pixel(dst, x, y));
				}

			RawBitmap whole = Raw(4, 4, (x, y) => 0);
			// The whole 2x2 source goes to (1, 1). So dst(2, 2) takes src(1, 1), and dst(3, 3)
			// lies outside the copied area.
			BitmapTools.CopyBitmap(Raw(2, 2, Distinct), whole, new Rectangle(1, 1, 4, 4));
			Assert.Equal(Distinct(1, 1), Pixel(whole, 2, 2));
			Assert.Equal(0, Pixel(whole, 3, 3));
		}

		[Fact]
		public void CopyBitmap_WholeBufferFormsCopyEveryPixel()
		{
			RawBitmap fromRaw = Raw(3, 3, (x, y) => 0);
			BitmapTools.CopyBitmap(Raw(3, 3, Distinct), fromRaw);
			RawBitmap fromBitmap = Raw(3, 3, (x, y) => 0);
			// The two-argument overloads copy the whole source, whether it is a RawBitmap or a
			// Bitmap.
			BitmapTools.CopyBitmap(Bmp(3, 3, Distinct), fromBitmap);
			Assert.Equal(Distinct(2, 2), Pixel(fromRaw, 2, 2));
			Assert.Equal(Distinct(2, 2), Pixel(fromBitmap, 2, 2));

			Bitmap rgb = new Bitmap(3, 2, PixelFormat.Format24bppRgb);
			rgb.SetPixel(0, 1, Color.FromArgb(3, 2, 1));
			RawBitmap packed = new RawBitmap(3, 2, PixelFormat.Format24bppRgb);
			// Pixel (0, 1) lands at byte 9, one packed row in, stored blue first, which gives 1,
			// 2, 3.
			BitmapTools.CopyBitmap(rgb, packed);
			Assert.Equal(new byte[] { 1, 2, 3 }, new[] { Marshal.ReadByte(packed.Scan0, 9), Marshal.ReadByte(packed.Scan0, 10), Marshal.ReadByte(packed.Scan0, 11) });
		}

		[Fact]
		public void CopyBitmap_UnsupportedFormatLeavesDestinationUnchanged()
		{
			RawBitmap src = new RawBitmap(4, 4, PixelFormat.Format16bppRgb565);
			RawBitmap dst = Raw(4, 4, Distinct);
			// CopyBitmap does not handle a 565 source. It returns without throwing and leaves the
			// destination as it was.
			BitmapTools.CopyBitmap(src, new Rectangle(0, 0, 4, 4), dst, new Rectangle(0, 0, 4, 4));
			Assert.Equal(Distinct(0, 0), Pixel(dst, 0, 0));
		}

		[Fact]
		public void DrawBitmap_BlendsColourBytesAndKeepsDestinationAlpha()
		{
			RawBitmap src = Raw(2, 1, (x, y) => unchecked((int)0x80C86400));
			RawBitmap dst = Raw(2, 1, (x, y) => 0x4D0A141E);
			BitmapTools.DrawBitmap(src, new Rectangle(0, 0, 1, 1), dst, new Rectangle(1, 0, 1, 1));
			// The source alpha 0x80 gives the weight k = 128/255. Each colour byte becomes dst *
			// (1 - k) + src * k, truncated. Red, for example, is 10 * 0.498 + 200 * 0.502 ≈ 105.4,
			// stored as 105. The destination alpha 0x4D is kept as it is.
			double k = 128 / 255.0;
			int expected = 0x4D000000
				| (byte)(0x0A * (1 - k) + 0xC8 * k) << 16
				| (byte)(0x14 * (1 - k) + 0x64 * k) << 8
				| (byte)(0x1E * (1 - k) + 0x00 * k);
			// Only column 1, the destination rectangle, changes.
			Assert.Equal(0x4D0A141E, Pixel(dst, 0, 0));
			Assert.Equal(expected, Pixel(dst, 1, 0));

			RawBitmap rgb = new RawBitmap(2, 1, PixelFormat.Format32bppRgb);
			// DrawBitmap rejects a Format32bppRgb destination with NotSupportedException.
			Assert.Throws<NotSupportedException>(() =>
				BitmapTools.DrawBitmap(src, new Rectangle(0, 0, 1, 1), rgb, new Rectangle(0, 0, 1, 1)));
		}

		[Fact]
		public void GetRefittedSize_FitsWidthOrHeightAndKeepsEqualSizes()
		{
			// 1920x1080 is limited by width: 800 / 1920 * 1080 = 450. 1000x2000 is limited by
			// height: 600 / 2000 * 1000 = 300. An equal size comes back unchanged.
			Assert.Equal(new Size(800, 450), BitmapTools.GetRefittedSize(new Size(800, 600), new Size(1920, 1080)));
			Assert.Equal(new Size(300, 600), BitmapTools.GetRefittedSize(new Size(800, 600), new Size(1000, 2000)));
			Assert.Equal(new Size(640, 480), BitmapTools.GetRefittedSize(new Size(640, 480), new Size(640, 480)));
		}

		[Fact]
		unsafe public void HasChanged_SeesDifferencesInsideTheRectangleOnly()
		{
			RawBitmap a = Raw(8, 8, Distinct);
			// The two images differ only at (7, 7).
			RawBitmap b = Raw(8, 8, (x, y) => x == 7 && y == 7 ? 0 : Distinct(x, y));
			byte* pa = (byte*)a.Scan0;
			byte* pb = (byte*)b.Scan0;
			Size size = new Size(8, 8);
			// This rectangle runs past the 8x8 size but still covers (7, 7). The outside one stops
			// at column 6. The pointer-based and Bitmap versions must all agree.
			Rectangle inside = new Rectangle(6, 6, 10, 10);
			Rectangle outside = new Rectangle(0, 0, 7, 8);

			Assert.True(BitmapTools.HasChangedNative(pa, pb, a.Stride, size, inside, 4));
			Assert.False(BitmapTools.HasChangedNative(pa, pb, a.Stride, size, outside, 4));
			Assert.True(BitmapTools.HasChanged(pa, pb, a.Stride, size, inside, 4));
			Assert.False(BitmapTools.HasChanged(pa, pb, a.Stride, size, outside, 4));
			Assert.True(BitmapTools.HasChangedSlow(a.ToBitmap(), b.ToBitmap(), inside));
			Assert.False(BitmapTools.HasChangedSlow(a.ToBitmap(), b.ToBitmap(), outside));
		}

		[Fact]
		public void HasChangedSlow_ThrowsForBitmapsOfDifferentSizes()
		{
			// HasChangedSlow rejects bitmaps of different sizes with InvalidDataException rather
			// than comparing them.
			Assert.Throws<InvalidDataException>(() =>
				BitmapTools.HasChangedSlow(new Bitmap(4, 4), new Bitmap(4, 5), new Rectangle(0, 0, 4, 4)));
		}

		[Fact]
		unsafe public void Shrink_PicksOrAveragesEachBlock()
		{
			// Each channel is its own linear function of x and y, so picking a pixel and averaging
			// a block give different results. The largest value, green 7 * 5 + 7 * 20 = 175, still
			// fits in a byte.
			Func<int, int, int> pixel = (x, y) => Opaque | (x * 16 + y * 3) << 16 | (x * 5 + y * 20) << 8 | (x * 7 + y * 11);
			RawBitmap src = Raw(8, 8, pixel);
			Bitmap slow = new Bitmap(4, 4, PixelFormat.Format32bppArgb);
			BitmapTools.ShrinkBitmapBy2Slow(src.ToBitmap(), slow);
			RawBitmap quick = Raw(4, 4, (x, y) => 0);
			BitmapTools.ShrinkBitmapBy2Quick((void*)src.Scan0, src.Stride, src.Size, (void*)quick.Scan0, quick.Stride, quick.Size, src.PixelFormat);
			RawBitmap quarter = Raw(2, 2, (x, y) => 0);
			BitmapTools.ShrinkBitmapBy4Quick((void*)src.Scan0, src.Stride, src.Size, (void*)quarter.Scan0, quarter.Stride, quarter.Size, src.PixelFormat);
			RawBitmap smooth = Raw(4, 4, (x, y) => 0);
			BitmapTools.ShrinkBitmapBy2Smooth((void*)src.Scan0, src.Stride, src.Size, (void*)smooth.Scan0, smooth.Stride, smooth.Size, src.PixelFormat);

			for (int y = 0; y < 4; y++)
				for (int x = 0; x < 4; x++)
				{
					// Both halving routines pick the top-left pixel of each 2x2 block, and
					// quartering picks the top-left pixel of each 4x4 block.
					Assert.Equal(pixel(2 * x, 2 * y), slow.GetPixel(x, y).ToArgb());
					Assert.Equal(pixel(2 * x, 2 * y), Pixel(quick, x, y));
					if (x < 2 && y < 2)
						Assert.Equal(pixel(4 * x, 4 * y), Pixel(quarter, x, y));
					// Smooth halving averages every channel, alpha included. The stored byte may
					// be up to 3 below the truncated mean. For block (0, 0), red comes from 0, 16,
					// 3 and 19, which gives a mean of 9.
					for (int shift = 0; shift < 32; shift += 8)
					{
						int sum = 0;
						for (int i = 0; i < 4; i++)
							sum += (pixel(2 * x + i % 2, 2 * y + i / 2) >> shift) & 0xFF;
						int got = (Pixel(smooth, x, y) >> shift) & 0xFF;
						Assert.InRange(sum / 4 - got, 0, 3);
					}
				}
		}

		[Fact]
		public void ResizeBitmapQuick_PicksNearestSourcePixel()
		{
			RawBitmap dst = Raw(4, 2, (x, y) => 0);
			// The steps are 6/4 = 1.5 and 5/2 = 2.5, truncated. So dst(3, 1) takes src(4, 2).
			BitmapTools.ResizeBitmapQuick(Bmp(6, 5, Distinct), dst);
			for (int y = 0; y < 2; y++)
				for (int x = 0; x < 4; x++)
					Assert.Equal(Distinct((int)(x * 1.5), (int)(y * 2.5)), Pixel(dst, x, y));
		}

		[Fact]
		public void ResizeBitmapBilinear_GivesWholePositionsAndMeansOfNeighbours()
		{
			// Blue is 10x and green is 10y, so a blended value can be read off directly.
			Func<int, int, int> gradient = (x, y) => Opaque | (10 * y) << 8 | 10 * x;
			RawBitmap same = Raw(4, 4, (x, y) => 0);
			// At the same size the output must match the source exactly.
			BitmapTools.ResizeBitmapBilinear(Raw(4, 4, gradient), same);
			RawBitmap wide = Raw(8, 4, (x, y) => 0);
			BitmapTools.ResizeBitmapBilinear(Bmp(4, 4, gradient), wide);
			for (int y = 0; y < 4; y++)
				for (int x = 0; x < 8; x++)
				{
					if (x < 4)
						Assert.Equal(gradient(x, y), Pixel(same, x, y));
					// Doubling the width samples at x / 2. Column 5 blends source columns 2 and 3
					// into blue 25. Column 7 has no right neighbour, so it repeats source column
					// 3.
					Assert.Equal(x < 7 ? Opaque | (10 * y) << 8 | 5 * x : gradient(3, y), Pixel(wide, x, y));
				}
		}

		[Fact]
		public void CopyAndResizeBitmap_From24BitsPicksTheSameColumnsAs32Bits()
		{
			// Width 9 shrinks to 6 and width 3 stretches to 6. Only the blue byte of each packed
			// 24bpp pixel is set, to 10 times its index, so column x must hold 10 * (int)(x *
			// width / 6) with alpha forced to 0xFF.
			foreach (int width in new[] { 9, 3 })
			{
				RawBitmap src = new RawBitmap(width, 2, PixelFormat.Format24bppRgb);
				for (int x = 0; x < width * 2; x++)
					Marshal.WriteByte(src.Scan0, x * 3, (byte)(10 * x));
				RawBitmap dst = Raw(6, 1, (x, y) => 0);
				BitmapTools.CopyAndResizeBitmap(src, new Rectangle(0, 0, width, 1), dst, new Rectangle(0, 0, 6, 1));
				double ratio = width / 6.0;
				for (int x = 0; x < 6; x++)
				{
					Assert.Equal(10 * (int)(x * ratio), Pixel(dst, x, 0) & 0xFF);
					Assert.Equal(Opaque, Pixel(dst, x, 0) & Opaque);
				}
			}
		}

		[Fact]
		public void CopyAndResizeBitmap_CopiesSameSizeRectangleAndScalesByPick()
		{
			RawBitmap src = Raw(4, 4, Distinct);
			RawBitmap dst = Raw(4, 4, (x, y) => 0);
			// Rectangles of the same size copy pixel for pixel, and everything outside stays zero.
			BitmapTools.CopyAndResizeBitmap(src, new Rectangle(1, 1, 2, 2), dst, new Rectangle(2, 2, 2, 2));
			Assert.Equal(Distinct(1, 1), Pixel(dst, 2, 2));
			Assert.Equal(Distinct(2, 2), Pixel(dst, 3, 3));
			Assert.Equal(0, Pixel(dst, 1, 1));

			RawBitmap scaled = Raw(6, 2, (x, y) => 0);
			// The scale is 1.5 across and 2 down, so output row 1 reads source row 2.
			BitmapTools.CopyAndResizeBitmap(Raw(9, 4, Distinct), new Rectangle(0, 0, 9, 4), scaled, new Rectangle(0, 0, 6, 2));
			for (int x = 0; x < 6; x++)
				Assert.Equal(Distinct((int)(x * 1.5), 2), Pixel(scaled, x, 1));

			RawBitmap offset = Raw(4, 2, (x, y) => 0);
			// dst(3, 1) is local (1, 0). Scaled by 2 that is local (2, 0) in the source rectangle,
			// which is src(5, 2).
			BitmapTools.CopyAndResizeBitmap(Raw(9, 4, Distinct), new Rectangle(3, 2, 4, 2), offset, new Rectangle(2, 1, 2, 1));
			Assert.Equal(Distinct(5, 2), Pixel(offset, 3, 1));
			Assert.Equal(0, Pixel(offset, 0, 0));

			RawBitmap other = new RawBitmap(4, 4, PixelFormat.Format24bppRgb);
			Marshal.WriteByte(other.Scan0, 0, 42);
			// A 32bpp source is not converted into a 24bpp destination, so the first byte keeps
			// 42.
			BitmapTools.CopyAndResizeBitmap(src, new Rectangle(0, 0, 4, 4), other, new Rectangle(0, 0, 4, 4));
			Assert.Equal(42, Marshal.ReadByte(other.Scan0, 0));
		}

		[Fact]
		unsafe public void Memory_CopiesComparesAndFills()
		{
			byte[] a = { 1, 2, 3, 4, 5, 6, 7, 8 };
			byte[] b = new byte[8];
			byte[] c = new byte[8];
			fixed (byte* pa = a, pb = b, pc = c)
			{
				// MemCpy copies all 8 bytes and memcpy only 4, so the rest of c stays zero.
				Common.MemCpy(pb, pa, 8);
				Common.memcpy(pc, pa, 4);
				Assert.Equal(0, Common.memcmp(pa, pb, 8));
				// memcmp is positive because the first differing byte of its first argument is
				// larger: 5 against 0.
				Assert.True(Common.memcmp(pa, pc, 8) > 0);
				Common.memset(pb, 9, 3);
			}
			Assert.Equal(new byte[] { 9, 9, 9, 4, 5, 6, 7, 8 }, b);
			Assert.Equal(new byte[] { 1, 2, 3, 4, 0, 0, 0, 0 }, c);
		}
	}
}
