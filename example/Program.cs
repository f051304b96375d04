/*
 * Command-line tool that loads an image, shrinks or grows the requested width and height to keep
 * the image's aspect ratio, resamples it bilinearly into a new 32bpp ARGB buffer and saves that as
 * PNG.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using D3DView;

namespace Example
{
	/// <summary>
	/// Fits an image into a width and height with D3DView and writes it as PNG.
	/// </summary>
	class Program
	{
		static int Main(string[] args)
		{
			if (args.Length < 4)
			{
				Console.WriteLine("usage: Example.exe in-image out.png width height");
				return 1;
			}
			using (Image image = Image.FromFile(args[0]))
			using (Bitmap bitmap = new Bitmap(image))
			{
				RawBitmap source = new RawBitmap(bitmap);
				// For example, a 1920x1080 image with 800 and 600 requested gets the size 800x450.
				Size size = BitmapTools.GetRefittedSize(new Size(int.Parse(args[2]), int.Parse(args[3])), source.Size);
				RawBitmap result = new RawBitmap(size.Width, size.Height, PixelFormat.Format32bppArgb);
				BitmapTools.ResizeBitmapBilinear(source, result);
				result.ToBitmap().Save(args[1], ImageFormat.Png);
				Console.WriteLine("{0}x{1} -> {2}x{3}", source.Width, source.Height, result.Width, result.Height);
				source.Dispose();
				result.Dispose();
			}
			return 0;
		}
	}
}
