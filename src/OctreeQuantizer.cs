using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace ImageManipulation
{
	/// <summary>
	/// Octree colour quantizer: builds a palette of at most maxColors colours from a picture and
	/// maps the picture onto it.
	/// </summary>
	public class OctreeQuantizer
	{
		/// <summary>
		/// A node of the tree. An inner node has up to eight children, one for each combination of
		/// the next bit of red, green and blue; a leaf sums the colours of its pixels.
		/// </summary>
		private class Node
		{
			public long Red, Green, Blue;
			public int Pixels;
			public Node[] Children;
			public int PaletteIndex;
		}

		private int maxColors;
		private int maxColorBits;
		private Node root;
		internal List<Color> palette = new List<Color>();

		/// <summary>
		/// Added to each palette index that QuantizeToByteArray writes.
		/// </summary>
		public byte PaletteOffsetForByteArray = 0;

		/// <param name="maxColors">Maximum number of palette entries (2..255).</param>
		/// <param name="maxColorBits">Number of top bits of each channel the tree tells apart (1..8).</param>
		public OctreeQuantizer(int maxColors, int maxColorBits)
		{
			this.maxColors = maxColors;
			this.maxColorBits = maxColorBits;
		}

		/// <summary>
		/// Number of palette entries that Quantize built.
		/// </summary>
		public int UsedColors
		{
			get { return palette.Count; }
		}

		/// <summary>
		/// Builds the palette from img and returns img as a palette-based bitmap.
		/// </summary>
		public Bitmap Quantize(Image img)
		{
			int[] pixels = ReadPixels(img);
			BuildPalette(pixels);
			byte[] indices = new byte[pixels.Length];
			for( int i=0; i<pixels.Length; i++ )
				indices[i] = (byte) PaletteIndex(pixels[i]);
			return MakeIndexed(img.Width, img.Height, palette, indices);
		}

		/// <summary>
		/// Returns the raw .8BP data of img for the palette that Quantize built: width and height
		/// (16 bit little-endian each), first and last used palette index, an R,G,B triplet per
		/// used index and one palette index per pixel, row by row from the top.
		/// </summary>
		public byte[] QuantizeToByteArray(Image img)
		{
			int[] pixels = ReadPixels(img);
			int pos = 6 + 3*palette.Count;
			byte[] RawData = new byte[pos + pixels.Length];
			RawData[0] = (byte) (img.Width & 0xFF);
			RawData[1] = (byte) ((img.Width >> 8) & 0xFF);
			RawData[2] = (byte) (img.Height & 0xFF);
			RawData[3] = (byte) ((img.Height >> 8) & 0xFF);
			RawData[4] = PaletteOffsetForByteArray;
			RawData[5] = (byte) (PaletteOffsetForByteArray + palette.Count - 1);
			for( int i=0; i<palette.Count; i++ )
			{
				RawData[6+3*i] = palette[i].R;
				RawData[6+3*i+1] = palette[i].G;
				RawData[6+3*i+2] = palette[i].B;
			}
			foreach( int argb in pixels )
				RawData[pos++] = (byte) (PaletteIndex(argb) + PaletteOffsetForByteArray);
			return RawData;
		}

		/// <summary>
		/// Builds the tree from the pixels, merges the deepest nodes until no more than maxColors
		/// leaves are left and makes each leaf's average colour a palette entry.
		/// </summary>
		internal void BuildPalette(int[] pixels)
		{
			root = new Node();
			// The inner nodes of each depth, the candidates for merging.
			List<Node>[] innerNodes = new List<Node>[maxColorBits];
			for( int level=0; level<maxColorBits; level++ )
				innerNodes[level] = new List<Node>();
			int leaves = 0;
			foreach( int argb in pixels )
			{
				Node node = root;
				for( int level=0; level<maxColorBits; level++ )
				{
					if( node.Children == null )
					{
						node.Children = new Node[8];
						innerNodes[level].Add(node);
					}
					int child = ChildIndex(argb, level);
					if( node.Children[child] == null )
					{
						node.Children[child] = new Node();
						if( level == maxColorBits-1 )
							leaves++;
					}
					node = node.Children[child];
				}
				node.Red += (argb >> 16) & 0xFF;
				node.Green += (argb >> 8) & 0xFF;
				node.Blue += argb & 0xFF;
				node.Pixels++;
			}
			// All children of a node are leaves by the time its depth is merged.
			for( int level=maxColorBits-1; level>=0 && leaves>maxColors; level-- )
			{
				for( int i=innerNodes[level].Count-1; i>=0 && leaves>maxColors; i-- )
				{
					Node node = innerNodes[level][i];
					foreach( Node child in node.Children )
					{
						if( child == null )
							continue;
						node.Red += child.Red;
						node.Green += child.Green;
						node.Blue += child.Blue;
						node.Pixels += child.Pixels;
						leaves--;
					}
					node.Children = null;
					leaves++;
				}
			}
			palette.Clear();
			AddLeaves(root);
		}

		private void AddLeaves(Node node)
		{
			if( node.Children == null )
			{
				node.PaletteIndex = palette.Count;
				palette.Add(Color.FromArgb((int) (node.Red/node.Pixels), (int) (node.Green/node.Pixels), (int) (node.Blue/node.Pixels)));
				return;
			}
			foreach( Node child in node.Children )
			{
				if( child != null )
					AddLeaves(child);
			}
		}

		/// <summary>
		/// Palette index of a colour that was part of the picture the palette was built from.
		/// </summary>
		private int PaletteIndex(int argb)
		{
			Node node = root;
			for( int level=0; node.Children != null; level++ )
				node = node.Children[ChildIndex(argb, level)];
			return node.PaletteIndex;
		}

		/// <summary>
		/// Child for the bit of red, green and blue that the depth selects, from the top bit down.
		/// </summary>
		private static int ChildIndex(int argb, int level)
		{
			int shift = 7 - level;
			return (((argb >> (16+shift)) & 1) << 2) | (((argb >> (8+shift)) & 1) << 1) | ((argb >> shift) & 1);
		}

		/// <summary>
		/// Returns the pixels of an image as 32 bit ARGB values, row by row from the top.
		/// </summary>
		internal static int[] ReadPixels(Image img)
		{
			using( Bitmap bmp = new Bitmap(img) )
			{
				int[] pixels = new int[bmp.Width*bmp.Height];
				BitmapData data = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
				for( int y=0; y<bmp.Height; y++ )
					Marshal.Copy(data.Scan0 + y*data.Stride, pixels, y*bmp.Width, bmp.Width);
				bmp.UnlockBits(data);
				return pixels;
			}
		}

		/// <summary>
		/// Makes a palette-based bitmap from a palette and one palette index per pixel.
		/// </summary>
		internal static Bitmap MakeIndexed(int width, int height, List<Color> colors, byte[] indices)
		{
			Bitmap bmp = new Bitmap(width, height, PixelFormat.Format8bppIndexed);
			ColorPalette pal = bmp.Palette;
			for( int i=0; i<colors.Count; i++ )
				pal.Entries[i] = colors[i];
			bmp.Palette = pal;
			BitmapData data = bmp.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format8bppIndexed);
			for( int y=0; y<height; y++ )
				Marshal.Copy(indices, y*width, data.Scan0 + y*data.Stride, width);
			bmp.UnlockBits(data);
			return bmp;
		}
	}
}
