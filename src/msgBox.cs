using System;
using System.Drawing;
using System.Windows.Forms;

namespace ImageTool
{
	/// <summary>
	/// Shows a longer text, such as the /? help, in a read-only box.
	/// </summary>
	public class msgBox : System.Windows.Forms.Form
	{
		public System.Windows.Forms.TextBox txtMessage;

		public msgBox()
		{
			this.txtMessage = new System.Windows.Forms.TextBox();
			this.SuspendLayout();
			// 
			// txtMessage
			// 
			// The help text lines up its columns with spaces, so it needs a fixed-pitch font.
			this.txtMessage.Dock = System.Windows.Forms.DockStyle.Fill;
			this.txtMessage.Font = new System.Drawing.Font(System.Drawing.FontFamily.GenericMonospace, 9F);
			this.txtMessage.Multiline = true;
			this.txtMessage.Name = "txtMessage";
			this.txtMessage.ReadOnly = true;
			this.txtMessage.ScrollBars = System.Windows.Forms.ScrollBars.Both;
			this.txtMessage.WordWrap = false;
			// 
			// msgBox
			// 
			this.ClientSize = new System.Drawing.Size(600, 320);
			this.Controls.Add(this.txtMessage);
			this.Name = "msgBox";
			this.ResumeLayout(false);
		}
	}
}
