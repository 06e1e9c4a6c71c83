using System;
using System.Collections;
using System.IO;

namespace IconLoad
{
	/// <summary>
	/// Reads the header and the image directory of an .ico file.
	/// </summary>
	public class IconLoader
	{
		/// <summary>
		/// One 16-byte directory entry: the size, colours and position of one image.
		/// </summary>
		public struct iconEntry
		{
			public byte Width;
			public byte Height;
			public byte ColorCount;
			public uint ImageOffset;
		}

		/// <summary>
		/// 1 for an icon, 2 for a cursor.
		/// </summary>
		public int resourceType;
		/// <summary>
		/// Number of images in the file.
		/// </summary>
		public int count;
		/// <summary>
		/// One iconEntry per image.
		/// </summary>
		public ArrayList iconsInfo = new ArrayList();

		public IconLoader(string FileName)
		{
			using( BinaryReader reader = new BinaryReader(File.OpenRead(FileName)) )
			{
				// Header: reserved, type, count, each 16-bit little-endian.
				reader.ReadUInt16();
				resourceType = reader.ReadUInt16();
				count = reader.ReadUInt16();
				for( int i=0; i<count; i++ )
				{
					iconEntry ie = new iconEntry();
					ie.Width = reader.ReadByte();
					ie.Height = reader.ReadByte();
					ie.ColorCount = reader.ReadByte();
					// Skips reserved (1 byte), planes, bit count (2 bytes each) and bytes in resource (4 bytes).
					reader.ReadBytes(9);
					ie.ImageOffset = reader.ReadUInt32();
					iconsInfo.Add(ie);
				}
			}
		}
	}
}
