using System;
using System.Collections.Generic;
using System.Drawing;

namespace ImageManipulation
{
	/// <summary>
	/// Reduces a picture to a palette of colours chosen from the picture itself.
	/// </summary>
	public class ConvertImgToPalette
	{
		/// <summary>
		/// Returns bmp as a palette-based bitmap of at most maxColors colours. The palette runs
		/// from dark to light, so with two colours index 0 is the darker one.
		/// </summary>
		/// <param name="dither">Not 0: spreads each pixel's error over its neighbours (Floyd–Steinberg).</param>
		public Image ConvertToPal(Bitmap bmp, int dither, int maxColors)
		{
			int[] pixels = OctreeQuantizer.ReadPixels(bmp);
			OctreeQuantizer quantizer = new OctreeQuantizer(maxColors, 8);
			quantizer.BuildPalette(pixels);
			List<Color> palette = quantizer.palette;
			palette.Sort((a, b) => (299*a.R + 587*a.G + 114*a.B).CompareTo(299*b.R + 587*b.G + 114*b.B));
			// The palette's channels, in the order of want below.
			int[,] entries = new int[palette.Count, 3];
			for( int p=0; p<palette.Count; p++ )
			{
				entries[p, 0] = palette[p].R;
				entries[p, 1] = palette[p].G;
				entries[p, 2] = palette[p].B;
			}

			int width = bmp.Width;
			int height = bmp.Height;
			// Error carried to each pixel, per channel (red, green, blue).
			float[] error = new float[pixels.Length*3];
			// Floyd–Steinberg: 7/16 to the right, 3/16 below left, 5/16 below, 1/16 below right.
			int[] dx = {1, -1, 0, 1};
			int[] dy = {0, 1, 1, 1};
			float[] share = {7/16f, 3/16f, 5/16f, 1/16f};
			byte[] indices = new byte[pixels.Length];
			float[] want = new float[3];
			float[] miss = new float[3];
			for( int y=0; y<height; y++ )
			{
				for( int x=0; x<width; x++ )
				{
					int i = y*width + x;
					for( int c=0; c<3; c++ )
						want[c] = Math.Max(0, Math.Min(255, ((pixels[i] >> (16-8*c)) & 0xFF) + error[i*3+c]));
					int best = 0;
					float bestDistance = float.MaxValue;
					for( int p=0; p<palette.Count; p++ )
					{
						float dr = want[0]-entries[p, 0], dg = want[1]-entries[p, 1], db = want[2]-entries[p, 2];
						float distance = dr*dr + dg*dg + db*db;
						if( distance < bestDistance )
						{
							bestDistance = distance;
							best = p;
						}
					}
					indices[i] = (byte) best;
					if( dither == 0 )
						continue;
					for( int c=0; c<3; c++ )
						miss[c] = want[c]-entries[best, c];
					for( int k=0; k<4; k++ )
					{
						int nx = x+dx[k], ny = y+dy[k];
						if( nx < 0 || nx >= width || ny >= height )
							continue;
						for( int c=0; c<3; c++ )
							error[(ny*width + nx)*3+c] += miss[c]*share[k];
					}
				}
			}
			return OctreeQuantizer.MakeIndexed(width, height, palette, indices);
		}
	}
}
