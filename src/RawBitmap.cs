/*
 * Describes a pixel buffer by its width, height, stride, format and Scan0. The buffer is either
 * unmanaged memory that this object allocates with AllocHGlobal or memory owned elsewhere, such as
 * a locked Bitmap. The allocated flag decides whether Dispose frees Scan0. Dispose clears both
 * allocated and Scan0, so the finalizer's later call frees nothing a second time. ToBitmap copies
 * the buffer back into a new Bitmap.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;

namespace D3DView
{
	public class RawBitmap
	{
		Size size;
		int stride;
		int width;
		int height;
		IntPtr scan0;
		PixelFormat format;
		bool allocated;

		/// <summary>
		/// Rows are packed with no padding: 10 pixels at 24bpp give a stride of 30.
		/// </summary>
		public RawBitmap(int w, int h, PixelFormat f)
		{
			width = w;
			height = h;
			size = new Size(width, height);
			stride = width * BitmapTools.GetBytesPerPixel(f);
			format = f;
			scan0 = System.Runtime.InteropServices.Marshal.AllocHGlobal(stride * height);
			allocated = true;
		}

		/// <summary>
		/// Wraps s0 without copying it; the caller keeps that memory alive and frees it.
		/// </summary>
		public RawBitmap(int w, int h, int s, PixelFormat f, IntPtr s0)
		{
			width = w;
			height = h;
			size = new Size(width, height);
			stride = s;
			format = f;
			scan0 = s0;
			allocated = false;
		}
		public RawBitmap(Bitmap bmp)
		{
			CopyBitmap(bmp);
		}

		/// <summary>
		/// Copies stride × height bytes, padding included, and keeps the bitmap's stride.
		/// </summary>
		unsafe void CopyBitmap(Bitmap bmp)
		{
			BitmapData data1 = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadOnly, bmp.PixelFormat);

			width = data1.Width;
			height = data1.Height;
			size = new Size(width, height);
			stride = data1.Stride;
			format = data1.PixelFormat;
			scan0 = System.Runtime.InteropServices.Marshal.AllocHGlobal(stride * height);

			Common.MemCpy((void*)scan0, (void*)data1.Scan0, stride * height);

			bmp.UnlockBits(data1);

			allocated = true;
		}

		~RawBitmap()
		{
			Dispose();
		}

		public void Dispose()
		{
			if (allocated && scan0 != System.IntPtr.Zero)
				System.Runtime.InteropServices.Marshal.FreeHGlobal(scan0);
			allocated = false;
			scan0 = System.IntPtr.Zero;
		}

		/// <summary>
		/// The new Bitmap may pad its rows differently, so each row copies the smaller of the two
		/// strides.
		/// </summary>
		public unsafe Bitmap ToBitmap()
		{
			Bitmap bmp = new Bitmap(width, height, format);
			BitmapData data2 = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.WriteOnly, bmp.PixelFormat);
			// The bitmap pads each row to four bytes, so the rows are copied one by one.
			for (int y = 0; y < height; y++)
				Common.MemCpy((byte*)data2.Scan0 + y * data2.Stride, (byte*)scan0 + y * stride, Math.Min(stride, data2.Stride));
			bmp.UnlockBits(data2);
			return bmp;
		}

		public PixelFormat PixelFormat { get { return format; } }
		public IntPtr Scan0 { get { return scan0; } }
		public int Stride { get { return stride; } }
		public int Width { get { return width; } } 
		public int Height { get { return height; } }
		public Size Size { get { return size; } } 
		


	}

}
