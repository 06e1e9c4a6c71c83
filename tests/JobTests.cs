/*
 * Runs the program as a user would. Each command-line test draws a picture or icon into a fresh
 * folder, runs ImageTool.exe there and checks the files it leaves and, in most tests, its exit
 * status. The window test clicks the form's convert button and compares the form's controls with
 * the .8BP file that the click wrote.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace ImageTool.Tests
{
	/// <summary>
	/// The program's jobs: command-line conversions run as a user runs them, and the window's convert
	/// button.
	/// </summary>
	public class JobTests
	{
		/// <summary>
		/// Runs ImageTool.exe under mono in dir and returns its exit status.
		/// </summary>
		static int Run(string dir, string args)
		{
			// The test assembly may run from a shadow copy; the program and its dependencies stay in
			// the output folder.
			string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ImageTool.exe");
			ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + args);
			psi.WorkingDirectory = dir;
			psi.UseShellExecute = false;
			using( Process p = Process.Start(psi) )
			{
				Assert.True(p.WaitForExit(120000), "ImageTool did not end");
				return p.ExitCode;
			}
		}

		static string Folder(Bitmap picture, string name)
		{
			string dir = Pictures.NewFolder();
			picture.Save(Path.Combine(dir, name), ImageFormat.Bmp);
			return dir;
		}

		[Fact]
		public void ColourPictureGivesEightBitAndMonochromeFiles()
		{
			string dir = Folder(Pictures.Gradient(), "pic.bmp");
			Assert.Equal(8, Run(dir, "/F=pic.bmp /ID=7 /N=16 /S=32 /O"));
			foreach( string ext in new[]{".8BP", ".1BP", ".8BM", ".1BM"} )
				Assert.True(File.Exists(Path.Combine(dir, "7" + ext)), ext);
			byte[] raw = File.ReadAllBytes(Path.Combine(dir, "7.8BP"));
			// Width 40 and height 30, little-endian, then first index 32, as /S=32 asks.
			Assert.Equal(new byte[]{40, 0, 30, 0, 32}, new[]{raw[0], raw[1], raw[2], raw[3], raw[4]});
			int used = raw[5] - 32 + 1;
			// With /N=16 the last index is 33 to 47, so 2 to 16 entries are used counting from 32.
			Assert.InRange(raw[5], 33, 47);
			Assert.Equal(6 + 3*used + 40*30, raw.Length);
			// 40 one-bit pixels fill 5 bytes a row, so 30 rows after a 4-byte header give 154.
			Assert.Equal(4 + 5*30, new FileInfo(Path.Combine(dir, "7.1BP")).Length);
			// The monochrome bitmap comes from the grayscale copy.
			using( Bitmap mono = new Bitmap(Path.Combine(dir, "7.1BM")) )
			{
				for( int y=0; y<mono.Height; y++ )
					for( int x=0; x<mono.Width; x++ )
					{
						Color c = mono.GetPixel(x, y);
						Assert.True(c.R == c.G && c.G == c.B, "not grey at " + x + "," + y);
					}
			}
		}

		[Fact]
		public void TwoColourPictureGivesOnlyMonochrome()
		{
			string dir = Folder(Pictures.Stripes(Color.Black, Color.White), "two.bmp");
			// A two-colour source is expected to end with 1 and leave a .1BP but no .8BP, named
			// after the source file.
			Assert.Equal(1, Run(dir, "/F=two.bmp"));
			Assert.True(File.Exists(Path.Combine(dir, "two.1BP")));
			Assert.False(File.Exists(Path.Combine(dir, "two.8BP")));
		}

		[Fact]
		public void ResizeSetsTheSizeOrFitsIt()
		{
			// 24x6 is 4:1; the box is 2:1.
			string dir = Folder(Pictures.Stripes(Color.Black, Color.White, Color.Red, Color.Blue, Color.Lime, Color.Yellow), "pic.bmp");
			Run(dir, "/F=pic.bmp /ID=1 /R=20x10");
			// Lowercase x takes 20x10 as the size, while uppercase X fits the 4:1 picture inside
			// it, so width 20 gives height 5.
			Run(dir, "/F=pic.bmp /ID=2 /R=20X10");
			Assert.Equal(new byte[]{20, 0, 10, 0}, Header(Path.Combine(dir, "1.1BP")));
			Assert.Equal(new byte[]{20, 0, 5, 0}, Header(Path.Combine(dir, "2.1BP")));
		}

		static byte[] Header(string file)
		{
			byte[] raw = File.ReadAllBytes(file);
			return new[]{raw[0], raw[1], raw[2], raw[3]};
		}

		[Fact]
		public void ConformingIconEndsWithSixteen()
		{
			string dir = Pictures.NewFolder();
			File.WriteAllBytes(Path.Combine(dir, "icon.ico"), Pictures.Icon(1));
			Assert.Equal(16, Run(dir, "/F=icon.ico"));
			Assert.True(File.Exists(Path.Combine(dir, "icon.1BP")));
		}

		[Fact]
		public void MissingSourceFileEndsWithMinusOne()
		{
			// 255 is -1 kept to the eight bits of a process exit status.
			Assert.Equal(255, Run(Pictures.NewFolder(), "/F=missing.bmp"));
		}

		[Fact]
		public void WindowConvertsThePicture()
		{
			string old = Environment.CurrentDirectory;
			// The button's outputs land in the current directory, so the test sets a fresh one and
			// restores the old one in finally.
			Environment.CurrentDirectory = Pictures.NewFolder();
			try
			{
				using( Form1 form = new Form1() )
				{
					form.Show();
					PictureBox source = (PictureBox) form.Controls["pictureBoxSource"];
					source.Image = Pictures.Gradient();
					source.Tag = false;
					((Button) form.Controls["cmdDoItOctree"]).PerformClick();
					Assert.True(File.Exists("0.1BP"));
					byte[] raw = File.ReadAllBytes("0.8BP");
					// The used-colour box is expected to hold the last index minus the first index
					// plus one, from the .8BP header.
					Assert.Equal((raw[5] - raw[4] + 1).ToString(), form.Controls["txtUsedColors"].Text);
					// Control 32 of the palette group is expected to show the first colour triplet
					// written after the header.
					Control firstUsed = form.Controls["grpPalette"].Controls[32];
					Assert.Equal(Color.FromArgb(raw[6], raw[7], raw[8]), firstUsed.BackColor);
				}
			}
			finally
			{
				Environment.CurrentDirectory = old;
			}
		}
	}
}
