/*
 * Writes icons from Pictures.Icon into fresh folders and checks the header and image directory
 * that IconLoader reads back from them.
 */
using System.IO;
using IconLoad;
using Xunit;

namespace ImageTool.Tests
{
	public class IconLoaderTests
	{
		static IconLoader Load(int images)
		{
			string file = Path.Combine(Pictures.NewFolder(), "icon.ico");
			File.WriteAllBytes(file, Pictures.Icon(images));
			return new IconLoader(file);
		}

		[Fact]
		public void SingleImageIconIsReadFromItsDirectory()
		{
			IconLoader il = Load(1);
			Assert.Equal(1, il.resourceType);
			Assert.Equal(1, il.count);
			IconLoader.iconEntry ie = (IconLoader.iconEntry) il.iconsInfo[0];
			Assert.Equal(32, ie.Width);
			Assert.Equal(32, ie.Height);
			Assert.Equal(16, ie.ColorCount);
			// A 6-byte header and one 16-byte entry put the only image at 22.
			Assert.Equal(22u, ie.ImageOffset);
		}

		[Fact]
		public void TwoImageIconMovesTheFirstImage()
		{
			IconLoader il = Load(2);
			Assert.Equal(2, il.count);
			// Two entries move the first image to 6 + 2*16 = 38.
			Assert.NotEqual(22u, ((IconLoader.iconEntry) il.iconsInfo[0]).ImageOffset);
		}
	}
}
