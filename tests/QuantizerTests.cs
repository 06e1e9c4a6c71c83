/*
 * Checks the octree quantizer on small drawn pictures: exact colours when few enough, the .8BP
 * layout with an index offset, how maxColors and maxColorBits bound the palette, and
 * ConvertToPal's dark-first order.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;
using ImageManipulation;
using Xunit;

namespace ImageTool.Tests
{
	public class QuantizerTests
	{
		static readonly Color[] five = {Color.Red, Color.Lime, Color.Blue, Color.White, Color.Black};

		[Fact]
		public void FewColoursAreKeptExactly()
		{
			Bitmap picture = Pictures.Stripes(five);
			OctreeQuantizer quantizer = new OctreeQuantizer(16, 8);
			Bitmap quantized = quantizer.Quantize(picture);
			// Five leaves fit within 16, so nothing merges and each leaf averages one exact
			// colour.
			Assert.Equal(5, quantizer.UsedColors);
			Assert.Equal(PixelFormat.Format8bppIndexed, quantized.PixelFormat);
			for( int x=0; x<picture.Width; x++ )
				Assert.Equal(picture.GetPixel(x, 3).ToArgb(), quantized.GetPixel(x, 3).ToArgb());
		}

		[Fact]
		public void ByteArrayHoldsHeaderPaletteAndOffsetIndices()
		{
			Bitmap picture = Pictures.Stripes(five);
			OctreeQuantizer quantizer = new OctreeQuantizer(16, 8);
			// QuantizeToByteArray looks pixels up in the tree and palette that this call builds,
			// so it has to run first.
			quantizer.Quantize(picture);
			quantizer.PaletteOffsetForByteArray = 10;
			byte[] raw = quantizer.QuantizeToByteArray(picture);
			// 5 stripes of 4 pixels give width 20 and height 6, and the used indices run from 10
			// to 10+5-1=14.
			Assert.Equal(new byte[]{20, 0, 6, 0, 10, 14}, raw.Take(6).ToArray());
			Assert.Equal(6 + 3*5 + 20*6, raw.Length);
			for( int i=0; i<20*6; i++ )
			{
				// Index bytes follow 6 header bytes and 15 palette bytes; minus the offset 10,
				// each one picks its triplet.
				int entry = 6 + 3*(raw[6 + 15 + i] - 10);
				Assert.Equal(picture.GetPixel(i%20, i/20).ToArgb(), Color.FromArgb(raw[entry], raw[entry+1], raw[entry+2]).ToArgb());
			}
		}

		[Fact]
		public void MaxColorsAndColorBitsBoundThePalette()
		{
			OctreeQuantizer quantizer = new OctreeQuantizer(8, 8);
			quantizer.Quantize(Pictures.Gradient());
			// Merging a whole node can drop the count below 8 leaves, so only a range is checked.
			Assert.InRange(quantizer.UsedColors, 2, 8);

			// These two differ only below the top four bits of each channel.
			Bitmap close = Pictures.Stripes(Color.FromArgb(0x40, 0x40, 0x40), Color.FromArgb(0x4F, 0x47, 0x41), Color.Red);
			quantizer = new OctreeQuantizer(16, 4);
			quantizer.Quantize(close);
			// Four bits stop the tree at depth 4, so the two greys share one leaf and red takes
			// the other.
			Assert.Equal(2, quantizer.UsedColors);
			quantizer = new OctreeQuantizer(16, 8);
			quantizer.Quantize(close);
			Assert.Equal(3, quantizer.UsedColors);
		}

		[Fact]
		public void ConvertToPalGivesIndexedPictureWithDarkIndexZero()
		{
			Image six = new ConvertImgToPalette().ConvertToPal(Pictures.Gradient(), 1, 6);
			Assert.Equal(PixelFormat.Format8bppIndexed, six.PixelFormat);
			Assert.InRange(Indices(six).Distinct().Count(), 2, 6);

			byte[] two = Indices(new ConvertImgToPalette().ConvertToPal(Pictures.Stripes(Color.White, Color.Black), 1, 2));
			Assert.Equal(1, two[0]);
			// Sorting by brightness puts black at index 0, so white pixel 0 maps to 1 and black
			// pixel 7 maps to 0.
			Assert.Equal(0, two[7]);
		}

		static byte[] Indices(Image img)
		{
			Bitmap bmp = (Bitmap) img;
			BitmapData data = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadOnly, PixelFormat.Format8bppIndexed);
			byte[] indices = new byte[bmp.Width*bmp.Height];
			for( int y=0; y<bmp.Height; y++ )
				Marshal.Copy(data.Scan0 + y*data.Stride, indices, y*bmp.Width, bmp.Width);
			bmp.UnlockBits(data);
			return indices;
		}
	}
}
