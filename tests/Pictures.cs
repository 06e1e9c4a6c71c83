using System;
using System.Drawing;
using System.IO;

namespace ImageTool.Tests
{
	/// <summary>
	/// Pictures and icons that the tests draw.
	/// </summary>
	static class Pictures
	{
		public static string NewFolder()
		{
			string dir = Path.Combine(Path.GetTempPath(), "ImageToolTests", Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			return dir;
		}

		/// <summary>
		/// 40x30, red rising to the right and blue downwards.
		/// </summary>
		public static Bitmap Gradient()
		{
			Bitmap bmp = new Bitmap(40, 30);
			for( int y=0; y<30; y++ )
				for( int x=0; x<40; x++ )
					bmp.SetPixel(x, y, Color.FromArgb(255*x/39, 128, 255*y/29));
			return bmp;
		}

		/// <summary>
		/// One stripe of each colour, left to right, each 4 pixels wide and 6 high.
		/// </summary>
		public static Bitmap Stripes(params Color[] colors)
		{
			Bitmap bmp = new Bitmap(4*colors.Length, 6);
			for( int y=0; y<6; y++ )
				for( int x=0; x<bmp.Width; x++ )
					bmp.SetPixel(x, y, colors[x/4]);
			return bmp;
		}

		/// <summary>
		/// An .ico file of 32x32 16-colour images: a 6-byte header, a 16-byte directory entry per
		/// image, then each image as a 4 bpp bitmap with its AND mask.
		/// </summary>
		public static byte[] Icon(int images)
		{
			const int size = 40 + 16*4 + 32*16 + 32*4;
			MemoryStream ms = new MemoryStream();
			BinaryWriter w = new BinaryWriter(ms);
			w.Write((ushort) 0);
			w.Write((ushort) 1);
			w.Write((ushort) images);
			for( int i=0; i<images; i++ )
			{
				w.Write(new byte[]{32, 32, 16, 0});
				w.Write((ushort) 1);
				w.Write((ushort) 4);
				w.Write(size);
				w.Write(6 + 16*images + i*size);
			}
			for( int i=0; i<images; i++ )
			{
				// BITMAPINFOHEADER: the height counts the colour rows and the mask rows.
				w.Write(40);
				w.Write(32);
				w.Write(64);
				w.Write((ushort) 1);
				w.Write((ushort) 4);
				w.Write(new byte[24]);
				for( int c=0; c<16; c++ )
					w.Write(new byte[]{(byte) (c*16), (byte) (255-c*16), (byte) (c*8), 0});
				for( int y=0; y<32; y++ )
					for( int x=0; x<16; x++ )
						w.Write((byte) (((y/2) << 4) | (y/2)));
				w.Write(new byte[32*4]);
			}
			return ms.ToArray();
		}
	}
}
