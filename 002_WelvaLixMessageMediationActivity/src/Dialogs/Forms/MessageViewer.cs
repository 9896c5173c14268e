using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Drawing.Text;
using System.Drawing.Drawing2D;

namespace WelvaLix.MessageMediationActivityLibrary.Design.Dialogs.Forms
{
	/// <summary>
	/// Read-only, non-wrapping viewer for a message text, sized to fill its client area and kept
	/// above other windows while open.
	/// </summary>
	public class MessageViewer : System.Windows.Forms.Form
	{

        private RichTextBox richTextBoxMessage;
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        public MessageViewer()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

		}

		private void buttonOK_Click(object sender, System.EventArgs e)
		{
			this.DialogResult = DialogResult.OK;
			this.Close();
		}


		//<summary>
		// Shows the MessageViewer to the user.  Use this static method to instatiate and
		//show a MessageViewer.
		// <param name="message">The message of the dialog.</param>
		// <param name="title">The caption of the box.</param>
		public static DialogResult Show(string message, string title )
		{
			// A new form is created on every call, so no text or title carries over between calls,
			// and it is disposed once closed.
			using (MessageViewer viewer = new MessageViewer())
			{
				viewer.richTextBoxMessage.Text = message;
				viewer.Text = title;
				// Blocks until the viewer is closed; the caller gets OK only through buttonOK_Click,
				// otherwise the result the form closes with.
				return viewer.ShowDialog();
			}
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// Components are released only on an explicit Dispose, not when called from a
			// finalizer.
			if( disposing )
			{
				if(components != null)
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
            this.richTextBoxMessage = new System.Windows.Forms.RichTextBox();
            this.SuspendLayout();
            // 
            // richTextBoxMessage
            // 
            this.richTextBoxMessage.BackColor = System.Drawing.Color.White;
            this.richTextBoxMessage.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.richTextBoxMessage.Dock = System.Windows.Forms.DockStyle.Fill;
            this.richTextBoxMessage.HideSelection = false;
            this.richTextBoxMessage.Location = new System.Drawing.Point(0, 0);
            this.richTextBoxMessage.Name = "richTextBoxMessage";
            this.richTextBoxMessage.ReadOnly = true;
            this.richTextBoxMessage.Size = new System.Drawing.Size(398, 339);
            this.richTextBoxMessage.TabIndex = 2;
            this.richTextBoxMessage.Text = "";
            this.richTextBoxMessage.WordWrap = false;
            // 
            // MessageViewer
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoScroll = true;
            this.ClientSize = new System.Drawing.Size(398, 339);
            this.Controls.Add(this.richTextBoxMessage);
            this.MinimizeBox = false;
            this.Name = "MessageViewer";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "MessageViewer";
            this.TopMost = true;
            this.ResumeLayout(false);
        }
		#endregion

	}
}
