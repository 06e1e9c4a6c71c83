/*
 * Loads an image, reduces it to an indexed palette image and a monochrome image, writes their raw
 * data as .8BP and .1BP files, and shows the palette colours that were used. Form1_Load builds the
 * palette panels and parses '/'-style command-line options. If those options name an existing
 * source file, it runs loadSourceImage and doConversion once and then closes the form; otherwise
 * the form stays open and cmdOpen_Click and cmdDoIt_Click drive the same two steps. doConversion
 * calls ConvertBitmap, which uses GrayScale, ReduceBitDepth, ConvertImgToPalette and
 * OctreeQuantizer, and then WriteRawFile. These steps share pictureBoxSource.Image, its bool Tag,
 * OutPath, SourceFile, bWait and ExitCode, which Main returns as the process exit code.
 */
using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.CompilerServices;
using ImageManipulation;
using IconLoad;

namespace ImageTool
{
	/// <summary>
	/// Summary description for Form1.
	/// </summary>
	public class Form1 : System.Windows.Forms.Form
	{
		/// <summary>
		/// The numeric values are the result codes stored in the low byte of ExitCode; _NONE_ (-1)
		/// means the source file does not exist, and for _8BPP_ doConversion puts the colour count
		/// into bits 8 to 15.
		/// </summary>
		private enum OutputFormats {_UNDEF_=0,_1BPP_=1,_2BPP_=2,_4BPP_=4,_8BPP_=8,_ICON_=16,_NONE_=-1};
		private System.Windows.Forms.PictureBox pictureBoxSource;
		private System.Windows.Forms.PictureBox pictureBoxDestination;
		private System.Windows.Forms.NumericUpDown numBits;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.NumericUpDown numColors;
		private System.Windows.Forms.Button cmdDoItOctree;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.Label txtUsedColors;
		private System.Windows.Forms.OpenFileDialog openFileDialog1;
		private System.Windows.Forms.SaveFileDialog saveFileDialog1;
		private System.Windows.Forms.Button cmdOpen;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.NumericUpDown numPaletteOffset;
		private System.Windows.Forms.GroupBox grpPalette;
		/// <summary>
		/// Holds 256 panels, 8 rows of 32, created in Form1_Load. ClearPalette and ShowPalette walk
		/// them in the same row-major order, so they depend on Form1_Load having filled this list.
		/// </summary>
		private ArrayList PalettePanels;
		private System.Windows.Forms.ToolTip toolTip1;
		private System.Windows.Forms.Label label5;
		private System.Windows.Forms.Label label6;
		private System.Windows.Forms.Label label7;
		private System.Windows.Forms.NumericUpDown numID;
		public int ExitCode = 0;
		/// <summary>
		/// Prefix put in front of every output base name. When Form1_Load sets it from /D or from
		/// the source directory, it ends with a directory separator; otherwise it is empty.
		/// </summary>
		private string OutPath = "";
		/// <summary>
		/// True in interactive mode (no options, or /W); while it is false, ClearPalette and
		/// ShowPalette return at once, so a batch run never touches the palette panels.
		/// </summary>
		private bool bWait = false;
		private System.Windows.Forms.TextBox txtBmpFileName;
		private System.Windows.Forms.CheckBox chkBmpOutput;
		private string SourceFile = "";
		private System.Windows.Forms.Label lblSourceInfo;

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;
		public Form1()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(Form1));
			this.pictureBoxSource = new System.Windows.Forms.PictureBox();
			this.pictureBoxDestination = new System.Windows.Forms.PictureBox();
			this.cmdDoItOctree = new System.Windows.Forms.Button();
			this.numBits = new System.Windows.Forms.NumericUpDown();
			this.label1 = new System.Windows.Forms.Label();
			this.label2 = new System.Windows.Forms.Label();
			this.numColors = new System.Windows.Forms.NumericUpDown();
			this.label3 = new System.Windows.Forms.Label();
			this.txtUsedColors = new System.Windows.Forms.Label();
			this.openFileDialog1 = new System.Windows.Forms.OpenFileDialog();
			this.saveFileDialog1 = new System.Windows.Forms.SaveFileDialog();
			this.cmdOpen = new System.Windows.Forms.Button();
			this.label4 = new System.Windows.Forms.Label();
			this.numPaletteOffset = new System.Windows.Forms.NumericUpDown();
			this.grpPalette = new System.Windows.Forms.GroupBox();
			this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
			this.label5 = new System.Windows.Forms.Label();
			this.label6 = new System.Windows.Forms.Label();
			this.numID = new System.Windows.Forms.NumericUpDown();
			this.label7 = new System.Windows.Forms.Label();
			this.txtBmpFileName = new System.Windows.Forms.TextBox();
			this.chkBmpOutput = new System.Windows.Forms.CheckBox();
			this.lblSourceInfo = new System.Windows.Forms.Label();
			((System.ComponentModel.ISupportInitialize)(this.numBits)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.numColors)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.numPaletteOffset)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.numID)).BeginInit();
			this.SuspendLayout();
			// 
			// pictureBoxSource
			// 
			this.pictureBoxSource.BackColor = System.Drawing.SystemColors.ControlLight;
			this.pictureBoxSource.Image = ((System.Drawing.Image)(resources.GetObject("pictureBoxSource.Image")));
			this.pictureBoxSource.Location = new System.Drawing.Point(8, 80);
			this.pictureBoxSource.Name = "pictureBoxSource";
			this.pictureBoxSource.Size = new System.Drawing.Size(320, 240);
			this.pictureBoxSource.TabIndex = 0;
			this.pictureBoxSource.TabStop = false;
			// 
			// pictureBoxDestination
			// 
			this.pictureBoxDestination.BackColor = System.Drawing.SystemColors.ControlLight;
			this.pictureBoxDestination.Location = new System.Drawing.Point(336, 80);
			this.pictureBoxDestination.Name = "pictureBoxDestination";
			this.pictureBoxDestination.Size = new System.Drawing.Size(320, 240);
			this.pictureBoxDestination.TabIndex = 1;
			this.pictureBoxDestination.TabStop = false;
			// 
			// cmdDoItOctree
			// 
			this.cmdDoItOctree.Location = new System.Drawing.Point(136, 32);
			this.cmdDoItOctree.Name = "cmdDoItOctree";
			this.cmdDoItOctree.Size = new System.Drawing.Size(120, 24);
			this.cmdDoItOctree.TabIndex = 2;
			this.cmdDoItOctree.Text = "Konvertierung";
			this.cmdDoItOctree.Click += new System.EventHandler(this.cmdDoIt_Click);
			// 
			// numBits
			// 
			this.numBits.Location = new System.Drawing.Point(240, 8);
			this.numBits.Maximum = new decimal(new int[] {
															 8,
															 0,
															 0,
															 0});
			this.numBits.Minimum = new decimal(new int[] {
															 1,
															 0,
															 0,
															 0});
			this.numBits.Name = "numBits";
			this.numBits.Size = new System.Drawing.Size(40, 20);
			this.numBits.TabIndex = 3;
			this.numBits.Value = new decimal(new int[] {
														   4,
														   0,
														   0,
														   0});
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(168, 8);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(80, 16);
			this.label1.TabIndex = 4;
			this.label1.Text = "Bits pro Farbe";
			// 
			// label2
			// 
			this.label2.Location = new System.Drawing.Point(8, 8);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(112, 16);
			this.label2.TabIndex = 5;
			this.label2.Text = "Anz. Farben (1..255)";
			// 
			// numColors
			// 
			this.numColors.Location = new System.Drawing.Point(112, 8);
			this.numColors.Maximum = new decimal(new int[] {
															   255,
															   0,
															   0,
															   0});
			this.numColors.Minimum = new decimal(new int[] {
															   2,
															   0,
															   0,
															   0});
			this.numColors.Name = "numColors";
			this.numColors.Size = new System.Drawing.Size(40, 20);
			this.numColors.TabIndex = 6;
			this.numColors.Value = new decimal(new int[] {
															 220,
															 0,
															 0,
															 0});
			// 
			// label3
			// 
			this.label3.Location = new System.Drawing.Point(464, 64);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(168, 16);
			this.label3.TabIndex = 8;
			this.label3.Text = "tatsächlich verwendete Farben:";
			// 
			// txtUsedColors
			// 
			this.txtUsedColors.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
			this.txtUsedColors.Location = new System.Drawing.Point(624, 64);
			this.txtUsedColors.Name = "txtUsedColors";
			this.txtUsedColors.Size = new System.Drawing.Size(32, 16);
			this.txtUsedColors.TabIndex = 9;
			this.txtUsedColors.Text = "0";
			// 
			// cmdOpen
			// 
			this.cmdOpen.Location = new System.Drawing.Point(8, 32);
			this.cmdOpen.Name = "cmdOpen";
			this.cmdOpen.Size = new System.Drawing.Size(120, 24);
			this.cmdOpen.TabIndex = 10;
			this.cmdOpen.Text = "Bild laden...";
			this.cmdOpen.Click += new System.EventHandler(this.cmdOpen_Click);
			// 
			// label4
			// 
			this.label4.Location = new System.Drawing.Point(296, 8);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(120, 16);
			this.label4.TabIndex = 12;
			this.label4.Text = "Palette verwenden ab";
			// 
			// numPaletteOffset
			// 
			this.numPaletteOffset.Location = new System.Drawing.Point(408, 8);
			this.numPaletteOffset.Maximum = new decimal(new int[] {
																	  255,
																	  0,
																	  0,
																	  0});
			this.numPaletteOffset.Name = "numPaletteOffset";
			this.numPaletteOffset.Size = new System.Drawing.Size(40, 20);
			this.numPaletteOffset.TabIndex = 11;
			this.numPaletteOffset.Value = new decimal(new int[] {
																	32,
																	0,
																	0,
																	0});
			// 
			// grpPalette
			// 
			this.grpPalette.Location = new System.Drawing.Point(8, 328);
			this.grpPalette.Name = "grpPalette";
			this.grpPalette.Size = new System.Drawing.Size(648, 176);
			this.grpPalette.TabIndex = 13;
			this.grpPalette.TabStop = false;
			this.grpPalette.Text = "Verwendete Palettenfarben";
			// 
			// label5
			// 
			this.label5.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.label5.Location = new System.Drawing.Point(8, 64);
			this.label5.Name = "label5";
			this.label5.Size = new System.Drawing.Size(72, 16);
			this.label5.TabIndex = 14;
			this.label5.Text = "Originalbild";
			// 
			// label6
			// 
			this.label6.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.label6.Location = new System.Drawing.Point(336, 64);
			this.label6.Name = "label6";
			this.label6.Size = new System.Drawing.Size(112, 16);
			this.label6.TabIndex = 15;
			this.label6.Text = "Konvertiertes Bild";
			// 
			// numID
			// 
			this.numID.Location = new System.Drawing.Point(504, 8);
			this.numID.Maximum = new decimal(new int[] {
														   9999,
														   0,
														   0,
														   0});
			this.numID.Name = "numID";
			this.numID.Size = new System.Drawing.Size(40, 20);
			this.numID.TabIndex = 16;
			// 
			// label7
			// 
			this.label7.Location = new System.Drawing.Point(464, 8);
			this.label7.Name = "label7";
			this.label7.Size = new System.Drawing.Size(40, 16);
			this.label7.TabIndex = 17;
			this.label7.Text = "Bild ID";
			// 
			// txtBmpFileName
			// 
			this.txtBmpFileName.Location = new System.Drawing.Point(408, 32);
			this.txtBmpFileName.Name = "txtBmpFileName";
			this.txtBmpFileName.ReadOnly = true;
			this.txtBmpFileName.Size = new System.Drawing.Size(248, 20);
			this.txtBmpFileName.TabIndex = 18;
			this.txtBmpFileName.Text = "";
			// 
			// chkBmpOutput
			// 
			this.chkBmpOutput.Location = new System.Drawing.Point(264, 40);
			this.chkBmpOutput.Name = "chkBmpOutput";
			this.chkBmpOutput.Size = new System.Drawing.Size(104, 16);
			this.chkBmpOutput.TabIndex = 19;
			this.chkBmpOutput.Text = "BMP Output";
			// 
			// lblSourceInfo
			// 
			this.lblSourceInfo.Location = new System.Drawing.Point(80, 64);
			this.lblSourceInfo.Name = "lblSourceInfo";
			this.lblSourceInfo.Size = new System.Drawing.Size(248, 16);
			this.lblSourceInfo.TabIndex = 20;
			this.lblSourceInfo.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			// 
			// Form1
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(664, 510);
			this.Controls.Add(this.lblSourceInfo);
			this.Controls.Add(this.chkBmpOutput);
			this.Controls.Add(this.txtBmpFileName);
			this.Controls.Add(this.numID);
			this.Controls.Add(this.label7);
			this.Controls.Add(this.numPaletteOffset);
			this.Controls.Add(this.numColors);
			this.Controls.Add(this.numBits);
			this.Controls.Add(this.txtUsedColors);
			this.Controls.Add(this.label6);
			this.Controls.Add(this.label5);
			this.Controls.Add(this.grpPalette);
			this.Controls.Add(this.label4);
			this.Controls.Add(this.cmdOpen);
			this.Controls.Add(this.label3);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.cmdDoItOctree);
			this.Controls.Add(this.pictureBoxDestination);
			this.Controls.Add(this.pictureBoxSource);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.Name = "Form1";
			this.Text = "ImageTool";
			this.Load += new System.EventHandler(this.Form1_Load);
			((System.ComponentModel.ISupportInitialize)(this.numBits)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.numColors)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.numPaletteOffset)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.numID)).EndInit();
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static int Main(string[] args) 
		{
			// Any argument starts the form minimized; Form1_Load later decides whether it returns
			// to normal (/W) or closes.
			Form1 f = new Form1();
			if( args.Length > 0 )
				f.WindowState = FormWindowState.Minimized;
			Application.Run(f);
			// ExitCode is read only after the message loop ends. Example: a .8BP with 200 colours
			// gives 8 | (200<<8) = 0xC808, which splits into ErrorLevel=8 and PalUsed=200; -1
			// shows 0xFF in every byte.
			int nExitCode = f.ExitCode;
			// for debugging purposes only:
			byte bErrorLevel = (byte) (nExitCode & 0xFF);
			byte bPalUsed = (byte) ((nExitCode>>8) & 0xFF);
			byte bReserved1 = (byte) ((nExitCode>>16) & 0xFF);
			byte bReserved2 = (byte) ((nExitCode>>24) & 0xFF);
			System.Diagnostics.Debug.WriteLine("ExitCode is " + string.Format("Exit Code: 0x{0:X08} (ErrorLevel={1},PalUsed={2},R1={3},R2={4})",
				nExitCode,bErrorLevel,bPalUsed,bReserved1,bReserved2));
			return nExitCode;
		}

		/// <summary>
		/// Clears all used palette colors.
		/// </summary>
		private void ClearPalette()
		{
			int ctr=0;
			if( !bWait ) return;
			for( int r=0; r<8; r++ )
			{
				for( int c=0; c<32; c++ )
				{
					Panel thisPanel = (Panel) PalettePanels[ctr++];
					thisPanel.BackColor = this.BackColor;
					thisPanel.BorderStyle = BorderStyle.FixedSingle;
					toolTip1.SetToolTip( thisPanel, "<nicht verwendet>" );
				}
			}
		}
		/// <summary>
		/// Displays all used palette colors.
		/// </summary>
		/// <param name="BinData">Raw palette data containing the used colors.</param>
		private void ShowPalette(byte[] BinData)
		{
			// BinData bytes 4 and 5 hold the first and last used palette index, and colour
			// triplets start at byte 6. iStart and iEnd are byte offsets of the form index*3, and
			// both are read even when bWait is false. Example: indices 32..251 give iStart=96 and
			// iEnd=753, so panel 32 reads bytes 6..8 and panel 251 reads its last triplet.
			int iStart=BinData[4]*3;
			int iEnd=BinData[5]*3;
			if( !bWait ) return;
			int ctr=0;
			int ctrPanel=0;
			int bpc = Convert.ToInt32(numBits.Value);
			// Shows each component cut to the chosen bit depth; with 4 bits the mask is 0xF0, so
			// 0xAB is shown as 0xA0.
			byte bytmask = (byte) (0xFF<<(8-bpc));
			for( int r=0; r<8; r++ )
			{
				for( int c=0; c<32; c++ )
				{
					Panel thisPanel = (Panel) PalettePanels[ctrPanel++];
					if( ctr<iStart || ctr>iEnd )
					{
						thisPanel.BackColor = this.BackColor;
						thisPanel.BorderStyle = BorderStyle.FixedSingle;
						toolTip1.SetToolTip( thisPanel, "<nicht verwendet>" );
					}
					else
					{
						// 6+ctr-iStart turns the panel's offset into the 256-entry palette into an
						// offset inside BinData, which holds only the used range.
						int red = BinData[6+ctr-iStart+0]&bytmask;
						int green =BinData[6+ctr-iStart+1]&bytmask;
						int blue = BinData[6+ctr-iStart+2]&bytmask;
						thisPanel.BackColor = Color.FromArgb( red, green, blue );
						thisPanel.BorderStyle = BorderStyle.Fixed3D;
						toolTip1.SetToolTip( thisPanel, 
							string.Format("R:{0},G:{1},B:{2} - R:0x{0:X},G:0x{1:X},B:0x{2:X}",
							thisPanel.BackColor.R, thisPanel.BackColor.G, thisPanel.BackColor.B ) );
					}
					// ctr advances by 3 for every panel, used or not, so it always equals panel
					// index times 3.
					ctr+=3;
				}
			}
		}

		/// <summary>
		/// Converts a bitmap into a palette-based bitmap.
		/// </summary>
		/// <param name="bmpOriginal">Source bitmap</param>
		/// <param name="maxColors">Maximum # of colors</param>
		/// <param name="bitPerColor">Bits per color</param>
		/// <param name="PalOffset">Palette index offset</param>
		/// <param name="RawData">Returns palette data for storage in a binary file. Contains first/last used palette index, used colors and special header for Icons.</param>
		/// <param name="nColorsUsed">Returns the number of colors really used to create the image.</param>
		/// <returns>The palette based bitmap</returns>
		private Bitmap ConvertBitmap(Bitmap bmpOriginal, int maxColors, int bitPerColor, int PalOffset,out int nColorsUsed,out byte[] RawData)
		{
			// Copies the source into a 24bpp RGB bitmap of the same size, so the following steps
			// always get three bytes per pixel whatever the input format was.
			var bm = new Bitmap(bmpOriginal);
			var bmp = new Bitmap(bm.Width, bm.Height, PixelFormat.Format24bppRgb);
			var hres = bm.HorizontalResolution;
			var vres = bm.VerticalResolution;
			// libgdiplus may report no resolution (0), which SetResolution refuses.
			if( hres > 0 && vres > 0 )
				bmp.SetResolution(hres, vres);
			var gr = Graphics.FromImage(bmp);
			gr.DrawImage(bm, 0, 0);
			gr.Dispose();
			bm.Dispose();

			ConvertImgToPalette convtopal = new ConvertImgToPalette();

			int dither = 1;
			// Dithering is switched on (1). The result is kept as convtopal_img, and the branches
			// below both read it and dispose it.
			Image convtopal_img = convtopal.ConvertToPal(bmp, dither, maxColors);
			bmp.Dispose();
			// Redraws the converted image into a 24bpp bitmap so ReduceBitDepth, which locks 24bpp
			// data, and the quantizer get RGB pixels.
			Bitmap img = new Bitmap(convtopal_img.Width, convtopal_img.Height, PixelFormat.Format24bppRgb);
			hres = convtopal_img.HorizontalResolution;
			vres = convtopal_img.VerticalResolution;
			if( hres > 0 && vres > 0 )
				img.SetResolution(hres, vres);
			gr = Graphics.FromImage(img);
			gr.DrawImage(convtopal_img, 0, 0);
			gr.Dispose();

			// img now carries only the top bitPerColor bits of every channel; it is the image that
			// gets returned or quantized below.
			ReduceBitDepth(img, Convert.ToByte(bitPerColor));

			// With two colours or fewer, RawData is the packed 1-bit format rather than palette
			// data, and the recursive call further down depends on this branch.
			if( maxColors <= 2)
			{
				// Special case (pseudo conversion): Just write a monochrome bitmap => No conversion/difthering required)
				var outImage = (Bitmap) convtopal_img;
				nColorsUsed = 2;
				// The lock uses 8bpp indexed data, one byte per pixel, and only the lowest bit of
				// each byte is stored.
				var data=outImage.LockBits( new Rectangle(0, 0, img.Width, img.Height), ImageLockMode.ReadOnly, PixelFormat.Format8bppIndexed);
				// Rounds up to whole bytes: a width of 10 gives 2 bytes per row, so a 10x3 image
				// needs 6 data bytes plus 4 header bytes.
				var bytesPerRow = (outImage.Width + 7)/8;
				var rawDataBytes = bytesPerRow*outImage.Height;
				RawData = new byte[rawDataBytes + 4];
				unsafe
				{
					try
					{
						var scan0 = data.Scan0;
						var index = 0;
						var ctr = 4;

						// The header holds width and then height, each as two bytes with the low
						// byte first.
						RawData[0] = (byte) (outImage.Width & 0xFF);
						RawData[1] = (byte) ((outImage.Width >> 8) & 0xFF);
						RawData[2] = (byte) (outImage.Height & 0xFF);
						RawData[3] = (byte) ((outImage.Height >> 8) & 0xFF);

						for (int y = 0; y < outImage.Height; y++)
						{
							index = y * data.Stride;
							// Bits are packed with the leftmost pixel in bit 7, and every row
							// restarts at its own stride offset.
							var xIdx = 0;
							for (int x = 0; x < bytesPerRow; x++)
							{
								byte val = 0;
								val |= (byte) ((((byte*) scan0.ToPointer())[index + xIdx] & 1) << 7);
								// xIdx stops at the last byte of the row's stride, so when a row's
								// packed bits reach past the stride, that byte is read again
								// instead of reading into the next row.
								if (xIdx < data.Stride - 1) xIdx++;
								val |= (byte) ((((byte*) scan0.ToPointer())[index + xIdx] & 1) << 6);
								if (xIdx < data.Stride - 1) xIdx++;
								val |= (byte) ((((byte*) scan0.ToPointer())[index + xIdx] & 1) << 5);
								if (xIdx < data.Stride - 1) xIdx++;
								val |= (byte) ((((byte*) scan0.ToPointer())[index + xIdx] & 1) << 4);
								if (xIdx < data.Stride - 1) xIdx++;
								val |= (byte) ((((byte*) scan0.ToPointer())[index + xIdx] & 1) << 3);
								if (xIdx < data.Stride - 1) xIdx++;
								val |= (byte) ((((byte*) scan0.ToPointer())[index + xIdx] & 1) << 2);
								if (xIdx < data.Stride - 1) xIdx++;
								val |= (byte) ((((byte*) scan0.ToPointer())[index + xIdx] & 1) << 1);
								if (xIdx < data.Stride - 1) xIdx++;
								val |= (byte) ((((byte*) scan0.ToPointer())[index + xIdx] & 1));
								if (xIdx < data.Stride - 1) xIdx++;
								RawData[ctr++] = val;
							}
						}
					}
					catch (Exception ex)
					{
						MessageBox.Show(ex.ToString());
					}
					finally
					{
						outImage.UnlockBits(data);
					}
				}
				// Returns img, the 24bpp reduced-depth copy, for display, while RawData comes from
				// the indexed image; nColorsUsed is always 2 on this path.
				convtopal_img.Dispose();
				return img;
			}
			else
			{
				// Standard conversion
				convtopal_img.Dispose();
				// UsedColors is read after Quantize has run on img.
				var quantizer = new OctreeQuantizer(maxColors, bitPerColor);
				var quantized_img = quantizer.Quantize(img);
				nColorsUsed = quantizer.UsedColors;
				// If quantizing leaves two colours or fewer, the conversion restarts from the
				// original with maxColors 2, so RawData comes out in the monochrome format.
				// doConversion then sees nColorsUsed <= 2 and treats RawData as monochrome data.
				if (nColorsUsed <= 2)
				{
					img.Dispose();
					quantized_img.Dispose();
					return ConvertBitmap(bmpOriginal, 2, bitPerColor, PalOffset, out nColorsUsed, out RawData);
				}
				// The offset must be set before QuantizeToByteArray, which makes a second pass
				// over the same img to build the palette data.
				quantizer.PaletteOffsetForByteArray = Convert.ToByte(PalOffset);
				RawData = quantizer.QuantizeToByteArray(img);
				img.Dispose();
				return quantized_img;
			}
		}

		/// <summary>
		/// Writes raw .1BP/.8BP data. A failure is shown in a message box.
		/// </summary>
		/// <returns>True if the file was written.</returns>
		private bool WriteRawFile(string fileName, byte[] data)
		{
			try
			{
				// FileMode.Create replaces any existing file of the same name.
				using( System.IO.FileStream fileStreamOut = new System.IO.FileStream(fileName, System.IO.FileMode.Create) )
				{
					System.IO.BinaryWriter binWriter = new System.IO.BinaryWriter(fileStreamOut);
					binWriter.BaseStream.Seek(0,System.IO.SeekOrigin.Begin);
					binWriter.Write(data);
				}
				System.Diagnostics.Debug.WriteLine(fileName + " gespeichert.");
				return true;
			}
			catch(Exception ex)
			{
				// The false return tells doConversion not to set the exit code for this file.
				MessageBox.Show("Kann Ausgabedatei " + fileName + " nicht erstellen.\n" + ex.ToString(),"ImageTool Fehler" );
				return false;
			}
		}

		/// <summary>
		/// Converts a graphic into an indexed one, generates a monochrome and palette-based bitmap. Resizes the bitmap if necessary.
		/// </summary>
		/// <param name="outName">Common portion (without file extension) for storing the .1BP, .8BP, .1BM and .8BM files.</param>
		/// <param name="maxColors">Maximum number of colors for the palette-based bitmap.</param>
		/// <param name="bitPerColor">Number of bits per color.</param>
		/// <param name="PalOffset">Palette index offset.</param>
		/// <param name="newSize">New image size (Horizontal/Vertical) in pixels. No change if Width or Height is zero. Size can be target size to preserve aspect ratio if corresponding argument is true.</param>
		/// <param name="bKeepAspectRatio">True if original aspect ratio shall be preserved after conversion.</param>
		/// <param name="bGenerateDbgBmps">Debugging purposes: Generate .1BM and .8BM (real BMPs for debugging/viewing) if true.</param>
		private bool doConversion(string outName, int maxColors,int bitPerColor,int PalOffset, Size newSize, bool bKeepAspectRatio, bool bGenerateDbgBmps)
		{
			// With no loaded image, nothing is written and the result is _UNDEF_ (0).
			if( pictureBoxSource.Image == null ) 
			{
				txtUsedColors.Text = "-";
				ClearPalette();
				ExitCode = (int) OutputFormats._UNDEF_;
				return false;
			}
			// The cast needs a bool in Tag; Form1_Load and loadSourceImage both store one before
			// this can run.
			bool bIsIcon = (bool) pictureBoxSource.Tag;	// Tag=true: Source is already an icon
			if( bIsIcon )
			{
				// An accepted icon is shown unconverted, but it still goes through ConvertBitmap
				// and its files are written below; the _ICON_ code blocks the later exit-code
				// updates.
				pictureBoxDestination.Image = pictureBoxSource.Image;
				txtUsedColors.Text = "-";
				ClearPalette();
				ExitCode = (int) OutputFormats._ICON_;
			}
			else
				// Do not resize icons
			{
				// Resizing happens only when both sizes are positive. Interactive runs always pass
				// 320x240 with the aspect ratio kept, and the command line passes 0x0 unless /R is
				// given.
				if( (newSize.Width > 0) && (newSize.Height > 0) )
				{
					Image thumb = ResizeImage( pictureBoxSource.Image, newSize.Width, newSize.Height, bKeepAspectRatio );
					// Both conversions below start from copies of pictureBoxSource.Image, so the
					// resized image is stored there.
					pictureBoxSource.Image = thumb;
				}
			}
			int nColorsUsed;
			byte[] RawData,RawDataMono=null;
			// Converts a copy, so the bitmap in pictureBoxSource stays available for the
			// monochrome pass.
			Bitmap bmSource = new Bitmap(pictureBoxSource.Image);
			Bitmap convtopal_img = ConvertBitmap(bmSource, maxColors, bitPerColor, PalOffset, out nColorsUsed, out RawData);
			bmSource.Dispose();
			if( !bIsIcon )
				txtUsedColors.Text = nColorsUsed.ToString();
			Bitmap monochrome_img;
			// More than two colours means RawData holds palette data, so a separate monochrome
			// result is made from a grayscale copy. Otherwise the first result already is
			// monochrome and is moved to RawDataMono, and clearing RawData stops a .8BP from being
			// written.
			if( nColorsUsed > 2 ) // Monochrome image must be explicitly converted
			{
				int nColorsUsedLocal;
				Bitmap bm = new Bitmap(pictureBoxSource.Image);
				GrayScale(bm);
				monochrome_img = ConvertBitmap(bm, 2, bitPerColor, PalOffset, out nColorsUsedLocal, out RawDataMono);
				bm.Dispose();
			}
			else
			{
				monochrome_img = convtopal_img;
				RawDataMono = RawData;
				RawData = null;
			}
			// .1BP is written first and sets ExitCode to 1, then a written .8BP replaces it with 8
			// plus the colour count; for example, 220 colours give 8 | (220<<8) = 56328.
			if(RawDataMono != null)
			{
				ClearPalette();
				if( WriteRawFile(outName + ".1BP", RawDataMono) && ExitCode != (int) OutputFormats._ICON_ )
					ExitCode = (int) OutputFormats._1BPP_;
			}
			if(RawData != null)
			{
				ShowPalette(RawData);
				if( WriteRawFile(outName + ".8BP", RawData) && ExitCode != (int) OutputFormats._ICON_ )
					ExitCode = (int) OutputFormats._8BPP_  | (nColorsUsed<<8);
			}
			pictureBoxDestination.Image = convtopal_img;
			// The BMP copies are extra output: their failures are only shown and change neither
			// ExitCode nor the return value.
			if( bGenerateDbgBmps )
			{
				try
				{
					convtopal_img.Save(outName + ".8BM", ImageFormat.Bmp);
					System.Diagnostics.Debug.WriteLine(outName + ".8BM gespeichert.");
				}
				catch(Exception ex)
				{
					MessageBox.Show("Kann Ausgabedatei " + outName + ".8BM nicht erstellen.\n" + ex.ToString(),"ImageTool Fehler" );
				}
				try
				{
					monochrome_img.Save(outName + ".1BM", ImageFormat.Bmp);
					System.Diagnostics.Debug.WriteLine(outName + ".1BM gespeichert.");
				}
				catch(Exception ex)
				{
					MessageBox.Show("Kann Ausgabedatei " + outName + ".1BM nicht erstellen.\n" + ex.ToString(),"ImageTool Fehler" );
				}
			}
			return true;
		}

		/// <summary>
		/// Converts a color image into a grayscale one.
		/// </summary>
		public static bool GrayScale(Bitmap b)
		{
			// The 24bpp lock gives bytes in blue, green, red order. Each pixel is replaced by
			// 0.299R+0.587G+0.114B in all three channels, so pure red (255,0,0) becomes 76 and
			// pure white stays 255.
			BitmapData bmData = b.LockBits(new Rectangle(0, 0, b.Width, b.Height), ImageLockMode.ReadWrite, PixelFormat.Format24bppRgb);
			int stride = bmData.Stride;
			IntPtr Scan0 = bmData.Scan0;
			unsafe
			{
				byte red, green, blue;
				byte* p = (byte*)(void*)Scan0;
				// nOffset is the padding at the end of each row; skipping it keeps p at the start
				// of the next row.
				int nOffset = stride - b.Width*3;

				for(int y=0;y < b.Height; ++y)
				{
					for(int x=0; x < b.Width; ++x )
					{
						blue = p[0];
						green = p[1];
						red = p[2];
						p[0] = p[1] = p[2] = (byte)(.299 * red
							+ .587 * green
							+ .114 * blue);
						p+=3;
					}
					p += nOffset;
				}
			}
			b.UnlockBits(bmData);

			return true;
		}

		/// <summary>
		/// Reduces number of bits per color of a bitmap.
		/// </summary>
		/// <param name="b">Source/destination bitmap.</param>
		public static bool ReduceBitDepth(Bitmap b,byte nBitsPerColor)
		{
			BitmapData bmData = b.LockBits(new Rectangle(0, 0, b.Width, b.Height), ImageLockMode.ReadWrite, PixelFormat.Format24bppRgb);
			int stride = bmData.Stride;
			IntPtr Scan0 = bmData.Scan0;
			// Keeps the top nBitsPerColor bits of each channel: 4 gives 0xF0, 1 gives 0x80, and 8
			// gives 0xFF, which leaves the pixels unchanged.
			byte bytmask= (byte)((0xFF<<(8-nBitsPerColor)) & 0xFF);

			unsafe
			{
				byte* p = (byte*)(void*)Scan0;
				int nOffset = stride - b.Width*3;

				for(int y=0;y < b.Height; ++y)
				{
					for(int x=0; x < b.Width; ++x )
					{
						// Only MSB of R/G/B-value are used for quantizer:
						p[0] = (byte) (p[0] & bytmask);	
						p[1] = (byte) (p[1] & bytmask);
						p[2] = (byte) (p[2] & bytmask);
						p+=3;
					}
					p += nOffset;
				}
			}
			b.UnlockBits(bmData);

			return true;
		}
		/// <summary>
		/// Abort callback needed by GetThumbnailImage; returning false never cancels it.
		/// </summary>
		public bool ThumbnailCallback()
		{
			return false;
		}
		/// <summary>
		/// Without bKeepAspectRatio the image is stretched to exactly the desired size; with it,
		/// the side that would overflow is fixed and the other is scaled. Example: 800x400 into
		/// 320x240 has a ratio of 2.0 &gt; 1.33, so the height becomes 320/800*400 = 160, giving
		/// 320x160.
		/// </summary>
		public Image ResizeImage(Image img, int DesiredWidth, int DesiredHeight, bool bKeepAspectRatio)
		{
			int nWidth=DesiredWidth,nHeight=DesiredHeight;
			if( bKeepAspectRatio )
			{
				int nOriginalWidth = img.Width;
				int nOriginalHeight = img.Height;
				float fSrcAspectRatio =  nOriginalWidth / (float) nOriginalHeight;
				float fDestAspectRatio = DesiredWidth / (float) DesiredHeight;
				if( fSrcAspectRatio > fDestAspectRatio )
				{
					nHeight = Convert.ToInt32((DesiredWidth/(float)nOriginalWidth)*nOriginalHeight);
				}
				else
				{
					nWidth = Convert.ToInt32((DesiredHeight/(float)nOriginalHeight)*nOriginalWidth);
				}
			}
			Image.GetThumbnailImageAbort dummyCallback = new Image.GetThumbnailImageAbort(ThumbnailCallback);
			return img.GetThumbnailImage(nWidth, nHeight,dummyCallback, IntPtr.Zero);
		}

		private void cmdDoIt_Click(object sender, System.EventArgs e)
		{
			int nColors = Convert.ToInt32(numColors.Value);
			int nBits   = Convert.ToInt32(numBits.Value);
			int nPalOffset = Convert.ToInt32(numPaletteOffset.Value);
			// Keeps the last palette index within 255; for example, 220 colours at offset 50 would
			// reach 270, so the offset becomes 35 and the control is updated to match.
			if( nColors + nPalOffset > 255)
			{
				nPalOffset = 255-nColors;
				numPaletteOffset.Value = nPalOffset;
			}
			string outFileName;
			// ID 9999 means the output is named after the source file.
			if( numID.Value == 9999 )
				outFileName = OutPath + System.IO.Path.GetFileNameWithoutExtension(SourceFile);
			else
				outFileName = OutPath + numID.Value.ToString();
			txtBmpFileName.Text = outFileName;

			doConversion(outFileName, nColors, nBits, nPalOffset,new Size(320,240),true,chkBmpOutput.Checked);
		}

		private void loadSourceImage(string FileName)
		{
			// A .ICO is accepted as an icon only if Icon can load it and the first entry in
			// IconLoader has its image at offset 22, a width and height that are multiples of 8,
			// and 2 or 16 colours. Any other icon leaves no image loaded. An exception from the
			// Icon constructor leaves bIsIcon false; one thrown later by IconLoader leaves it
			// true.
			bool bIsIcon = false;
			bool bMustLoadDefaultImage = false;
			int nColorsUsed=0;
			if( System.IO.Path.GetExtension(FileName).ToUpper() == ".ICO" )
			{
				try
				{
					new Icon(FileName).Dispose();
					bIsIcon = true;
					IconLoader il = new IconLoader(FileName);
					// Each file can contain multiple icons. Don't use this program if source file contains multiple icons!
					if ( (il.resourceType == 1 ) && ( il.count>=0 ) )
					{
						IconLoader.iconEntry ie = (IconLoader.iconEntry) il.iconsInfo[0];
						if( (ie.ImageOffset != 22) || ((ie.Height & 7 ) !=0 ) || ((ie.Width & 7 ) !=0 ) || ((ie.ColorCount != 2)&& (ie.ColorCount != 16)) )
						{
							// Sorry, we'll only accept the standard formats ...
							bMustLoadDefaultImage = true;
							bIsIcon = false;
						}
						else
							nColorsUsed = ie.ColorCount;
					}
				}
				catch(Exception)
				{
					// Ignore, it isn't an icon ...
				}
			}
			Bitmap theBitmap=null;
			lblSourceInfo.Text = "";
			if( !bMustLoadDefaultImage )
			{
				try
				{
					theBitmap = new Bitmap(FileName);
					lblSourceInfo.Text = theBitmap.Width.ToString() + "x" + theBitmap.Height.ToString();
					if( bIsIcon )
						lblSourceInfo.Text += string.Format( " Icon ({0} Farben)", nColorsUsed );
				}
				catch(Exception ex)
				{
					MessageBox.Show("Kann Bitmap \"" + FileName + "\" nicht laden.!\n" + ex.ToString(),"ImageTool Fehler" );
				}
			}
			// A failed load stores null, which cmdOpen_Click and doConversion check. Tag is set on
			// every call, so its later unboxing does not fail.
			pictureBoxSource.Image = theBitmap;
			pictureBoxSource.Tag = bIsIcon;
		}

		private void cmdOpen_Click(object sender, System.EventArgs e)
		{
			openFileDialog1.CheckFileExists = true;
			openFileDialog1.Filter = "Bilder|*.bmp;*.jpg;*.gif;*.ico|Bitmap (*.bmp)|*.bmp|Jpeg (*.jpg)|*.jpg|GIF (*.gif)|*.gif|Icons (*.ico)|*.ico|All files (*.*)|*.*";
			if (DialogResult.OK == openFileDialog1.ShowDialog())
			{
				SourceFile = openFileDialog1.FileName;
				loadSourceImage(SourceFile);
				if( pictureBoxSource.Image == null )
					MessageBox.Show("Nicht unterstütztes Datenformat!","Fehler" );
			}
		}

		private void Form1_Load(object sender, System.EventArgs e)
		{
			// Panel positions are 6+20*c by 14+20*r, so the last column ends at 642 and the last
			// row at 170, inside the 648x176 group box.
			int pnlXstart = 6;
			int pnlYstart = 14;
			int pnlLeading = 20;
			int pnlYLeading = pnlLeading;
			int nPanelSize = 16;
			// Show app version numbers ...
			((Form)sender).Text = "ImageTool V." + Application.ProductVersion;
			pictureBoxSource.Tag = false;
			// Create color panels ...
			PalettePanels = new ArrayList();
			for( int r=0;r<8;r++ )
			{
				for( int c=0;c<32;c++ )
				{
					Panel p = new Panel();
					p.Location = new Point( pnlXstart+pnlLeading*c, pnlYstart+pnlYLeading*r );
					p.Size = new Size(nPanelSize,nPanelSize);
					p.BackColor = this.BackColor;
					p.BorderStyle = BorderStyle.FixedSingle;
					p.Parent = this.grpPalette;
					toolTip1.SetToolTip( p, "<nicht verwendet>" );
					PalettePanels.Add(p);
				}
			}

			// Fetch and analyze input arguments ...
			string[] cmdArgs = Environment.GetCommandLineArgs();
			// With no arguments this joins nothing and gives an empty string. Example: "/F=a.bmp
			// /N=16" splits into "", "F=a.bmp ", "N=16" and is shifted to "/F=a.bmp", "/N=16", "".
			string strArgs = string.Join(" ", cmdArgs, 1, cmdArgs.Length-1);
			// The arguments, without the program path, are split on '/'. Element 0 (the text
			// before the first '/') is dropped by shifting each option down one slot and
			// restoring its '/', and the now duplicated last slot is blanked. A '/' inside a
			// value therefore cuts that value short.
			string[] args = strArgs.Split(new char[]{'/'});
			System.Diagnostics.Debug.WriteLine("Befehlszeilenargumente:");
			for(int i=1; i<args.Length; i++)
				args[i-1] = "/" + args[i].Trim();
			args[args.Length-1] ="";
			foreach(string s in args )
				System.Diagnostics.Debug.WriteLine( s );
			// More than one element means at least one '/' was present; otherwise the else at the
			// end switches to interactive mode.
			if( args.Length > 1 )
			{
				bool bGenerateDbgBmps=false;
				// These defaults match the initial values of the controls, and an ID of 9999 names
				// the output after the source file.
				uint nImageID=9999;
				byte nBitsPerColor = 4;
				byte nPaletteStart = 32;
				byte nMaxColors = 220;
				Size sResize = new Size(0,0);
				bool bKeepAspectRatio=false;
				System.Diagnostics.Debug.WriteLine("Befehlszeilenargumente:");
				foreach(string s in args )
				{
					// Options are matched by prefix in this order; a value that fails to parse,
					// including a byte value over 255, leaves the default unchanged.
					if( s.StartsWith("/?") )
					{
						msgBox m = new msgBox();
						m.Text = "ImageTool Help";
						m.txtMessage.Text = "/?             Show this help\r\n" +
							"/F=<filename>  Source file\r\n" + 
							"/D=<directory> Output directory    [default: Source dir]\r\n" +
							"/ID=<N>        Output file ID      [default: original file name]\r\n" +
							"/O             Generate BMP        [default: No BMP]\r\n" +
							"/B=<N>         Bits per color      [default: 4]\r\n" +
							"/N=<N>         Max # of colors     [default: 220]\r\n" +
							"/S=<N>         Palette Start-Index [default: 32]\r\n" +
							"/R=<SzX>x<SzY> Resize to SzX x SzY [default: Don't resize]\r\n" +
							"/R=<SzX>X<SzY> Resize to max. SzX x SzY but keep aspect ratio\r\n" +
							"/W             Wait                [default: Don't wait]\r\n----------------------------------------------------------------\r\n" +
							"Rückgabewerte: -1 = Fehler: Ungültige Eingabedatei.\r\n" +
							"                0 = Keine Ausgabedatei erstellt\r\n" +
							"                1 = .1BP Datei erstellt\r\n" +
							"                8 = .8BP Datei erstellt\r\n" +
							"               16 = Eingabedatei ist konforme .ICO Datei";
						m.txtMessage.SelectionStart = 0;
						m.ShowDialog( this );
					}
					else if( s.StartsWith("/F=") )
					{
						SourceFile = s.Remove(0,3);
						System.Diagnostics.Debug.WriteLine("Quellfile: " + SourceFile);
					}
					else if( s.StartsWith("/D=") )
					{
						OutPath = s.Remove(0,3);
						if( !OutPath.EndsWith("" + System.IO.Path.DirectorySeparatorChar) )
							OutPath += System.IO.Path.DirectorySeparatorChar;
						System.Diagnostics.Debug.WriteLine("Zielpfad: " + OutPath );
					}
					else if( s.StartsWith("/ID=") )
					{
						string st;
						st = s.Remove(0,4);
						try
						{
							nImageID = uint.Parse(st);
							System.Diagnostics.Debug.WriteLine("Image ID: " + nImageID.ToString());
						}
						catch(Exception )
						{
						}
					}
					else if( s.StartsWith("/O") )
					{
						// /O writes both .8BM and .1BM.
						bGenerateDbgBmps = true;
						System.Diagnostics.Debug.WriteLine("BMP output enabled." );
					}
					else if( s.StartsWith("/B=") )
					{
						string st;
						st = s.Remove(0,3);
						try
						{
							nBitsPerColor = byte.Parse(st);
							System.Diagnostics.Debug.WriteLine("Bits per color: " + nBitsPerColor.ToString());
						}
						catch(Exception )
						{
						}
					}
					else if( s.StartsWith("/N=") )
					{
						string st;
						st = s.Remove(0,3);
						try
						{
							nMaxColors = byte.Parse(st);
							System.Diagnostics.Debug.WriteLine("Max. # of palette entries: " + nMaxColors.ToString());
						}
						catch(Exception )
						{
						}
					}
					else if( s.StartsWith("/S=") )
					{
						string st;
						st = s.Remove(0,3);
						try
						{
							nPaletteStart = byte.Parse(st);
							System.Diagnostics.Debug.WriteLine("Palette start index: " + nPaletteStart.ToString());
						}
						catch(Exception )
						{
						}
					}
					else if(s.StartsWith("/R"))
					{
						string st;
						// Remove(0,3) drops "/R=", so this expects the '=' even though the prefix
						// test only checks "/R".
						st = s.Remove(0,3);
						try
						{
							char[] splitChars = new char[]{'x','X'};
							// An uppercase X anywhere keeps the aspect ratio. Only exactly two
							// parts are used, so "320X240" gives 320x240 with the ratio kept,
							// while "320x240x2" splits into three parts and is ignored.
							bKeepAspectRatio = st.IndexOf('X') >= 0;
							string[] szSplit = st.Split( splitChars, 3 );
							if( szSplit.Length == 2 )
							{
								int szX = int.Parse(szSplit[0]);
								int szY = int.Parse(szSplit[1]);
								sResize.Width = szX;
								sResize.Height = szY;
								System.Diagnostics.Debug.WriteLine("Resize image to: " + szX.ToString() + "x" + szY.ToString());
							}
						}
						catch(Exception )
						{
						}
					}
					else if( s.StartsWith("/W") )
					{
						bWait = true;
						this.WindowState = FormWindowState.Normal;
					}
					else
					{
						// The blanked last slot from the argument shift is an empty string and is
						// skipped silently.
						if( s.Length == 0 )
							continue;
						System.Diagnostics.Debug.WriteLine("Command line error: " + s );
					}
				}

				// Without an existing source file the program exits with code -1.
				if( System.IO.File.Exists(SourceFile) )
				{
					// GetDirectoryName of a bare file name is empty, and then no separator is
					// added, so the output goes to the current directory.
					if( OutPath.Length == 0 )
					{
						OutPath = System.IO.Path.GetDirectoryName(SourceFile);
						if( OutPath.Length > 0 )
							OutPath += System.IO.Path.DirectorySeparatorChar;
					}
					string sOutput;
					// Output name example: /ID=12 with /D=out gives out plus a separator plus
					// "12"; with no /ID the source file name without its extension is used.
					sOutput = nImageID.ToString();
					if( nImageID == 9999 )
						sOutput = System.IO.Path.GetFileNameWithoutExtension(SourceFile);
					string finalOutput = OutPath+sOutput;
					loadSourceImage(SourceFile);
					doConversion(finalOutput,nMaxColors,nBitsPerColor,nPaletteStart,sResize,bKeepAspectRatio,bGenerateDbgBmps);
					// Exits once Load has returned: under Mono, Application.Exit inside Load disposes
					// the form that Application.Run is still about to show.
					if( !bWait )
						BeginInvoke(new MethodInvoker(Application.Exit));
					else
					{
						// With /W the form stays open and the controls take the values used on the
						// command line, so pressing the convert button repeats the same
						// conversion.
						numColors.Value = nMaxColors;
						numBits.Value = nBitsPerColor;
						numPaletteOffset.Value = nPaletteStart;
						// The command line takes IDs above the control's default maximum of 9999.
						numID.Maximum = Math.Max(numID.Maximum, nImageID);
						numID.Value = nImageID;
						txtBmpFileName.Text = finalOutput;
						chkBmpOutput.Checked = bGenerateDbgBmps;
					}
				}
				else
				{
					// A missing source file gives exit code -1, and the exit is queued the same
					// way as above.
					ExitCode = (int) OutputFormats._NONE_;
					BeginInvoke(new MethodInvoker(Application.Exit));
				}
				
			}
			else
				bWait = true;
		}
	}
}
