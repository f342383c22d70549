/*
 * A form without a control box that shows log lines in a list box and keeps the same lines in a
 * text buffer for copying to the clipboard. logger drops entries whose level check box is
 * unchecked, stamps the rest with the time, and evicts the oldest lines so the buffer stays under
 * its cap; COUNTER only sets the label. Clear resets both stores.
 */
using System;
using System.Windows.Forms;

namespace RalvoRio.Debug {
	/// <summary>
	/// Logging feature with ListBox.
	/// </summary>
	public class ListLogger : System.Windows.Forms.Form{
		private System.Windows.Forms.Button clearButton;
		private System.Windows.Forms.ListBox logListBox;
		private System.Windows.Forms.Button dumpButton;
		private System.ComponentModel.Container components;
		private System.Windows.Forms.CheckBox checkInfo;
		private System.Windows.Forms.CheckBox checkWarn;
		private System.Windows.Forms.CheckBox checkError;
		private System.Windows.Forms.CheckBox[] checkLogs;
		private System.Windows.Forms.Label labelCounter;

		/// <summary>
		/// logging types
		/// </summary>
		public enum LogType{
			/// <summary>
			/// inforamtion
			/// </summary>
			INFO,
			/// <summary>
			/// warning
			/// </summary>
			WARN,
			/// <summary>
			/// error
			/// </summary>
			ERROR,
			/// <summary>
			/// counter label
			/// </summary>
			COUNTER,
		}

		/// <summary>
		/// Indexed by the LogType value: INFO=0, WARN=1, ERROR=2. COUNTER has no entry and returns
		/// before any index is taken.
		/// </summary>
		private static string[] logtypes = {"[Info ]\t", "[Warn ]\t", "[Error]\t"};
		private System.Text.StringBuilder logsb = new System.Text.StringBuilder();
		/// <summary>
		/// Cap on the buffer's character count, not on the number of list items.
		/// </summary>
		private const int LOG_CAPACITY = 1000*1000;

		/// <summary> ctor </summary>
		public ListLogger()  {
			InitializeComponent();
			// Order must match LogType so that checkLogs[(int)lt] picks the right box. This runs
			// after InitializeComponent because the boxes are null before it.
			checkLogs = new System.Windows.Forms.CheckBox[]{checkInfo, checkWarn, checkError};
		}

		/// <summary>
		/// cleans up resources.
		/// </summary>
		protected override void Dispose( bool disposing ) {
			if( disposing ) {
				if (components != null) {
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		private void InitializeComponent() {
			this.clearButton = new System.Windows.Forms.Button();
			this.logListBox = new System.Windows.Forms.ListBox();
			this.dumpButton = new System.Windows.Forms.Button();
			this.SuspendLayout();

			// 
			// checkInfo
			// 
			this.checkInfo = new System.Windows.Forms.CheckBox();
			this.checkInfo.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.checkInfo.Checked = true;
			this.checkInfo.CheckState = System.Windows.Forms.CheckState.Checked;
			this.checkInfo.Location = new System.Drawing.Point(168, 360);
			this.checkInfo.Name = "checkInfo";
			this.checkInfo.Size = new System.Drawing.Size(80, 24);
			this.checkInfo.TabIndex = 4;
			this.checkInfo.Text = "Information";
			// 
			// checkWarn
			// 
			this.checkWarn = new System.Windows.Forms.CheckBox();
			this.checkWarn.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.checkWarn.Checked = true;
			this.checkWarn.CheckState = System.Windows.Forms.CheckState.Checked;
			this.checkWarn.Location = new System.Drawing.Point(256, 360);
			this.checkWarn.Name = "checkWarn";
			this.checkWarn.Size = new System.Drawing.Size(72, 24);
			this.checkWarn.TabIndex = 5;
			this.checkWarn.Text = "warning";
			// 
			// checkError
			// 
			this.checkError = new System.Windows.Forms.CheckBox();
			this.checkError.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.checkError.Checked = true;
			this.checkError.CheckState = System.Windows.Forms.CheckState.Checked;
			this.checkError.Location = new System.Drawing.Point(328, 360);
			this.checkError.Name = "checkError";
			this.checkError.Size = new System.Drawing.Size(72, 24);
			this.checkError.TabIndex = 6;
			this.checkError.Text = "error";
			// 
			// labelCounter
			// 
			this.labelCounter = new System.Windows.Forms.Label();
			this.labelCounter.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.labelCounter.Location = new System.Drawing.Point(16, 360);
			this.labelCounter.Name = "labelCounter";
			this.labelCounter.Size = new System.Drawing.Size(56, 16);
			this.labelCounter.TabIndex = 7;
			this.labelCounter.Text = "0";
			
			// 
			// clearButton
			// 
			this.clearButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.clearButton.Location = new System.Drawing.Point(592, 360);
			this.clearButton.Name = "clearButton";
			this.clearButton.Size = new System.Drawing.Size(96, 24);
			this.clearButton.TabIndex = 1;
			this.clearButton.Text = "CLEAR!";
			this.clearButton.Click += new System.EventHandler(this.clearButton_Click);
			// 
			// logListBox
			// 
			this.logListBox.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.logListBox.HorizontalScrollbar = true;
			this.logListBox.ItemHeight = 12;
			this.logListBox.Location = new System.Drawing.Point(8, 8);
			this.logListBox.Name = "logListBox";
			this.logListBox.Size = new System.Drawing.Size(680, 340);
			this.logListBox.TabIndex = 2;
			// 
			// dumpButton
			// 
			this.dumpButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.dumpButton.Location = new System.Drawing.Point(464, 360);
			this.dumpButton.Name = "dumpButton";
			this.dumpButton.Size = new System.Drawing.Size(120, 24);
			this.dumpButton.TabIndex = 3;
			this.dumpButton.Text = "Copy Logs";
			this.dumpButton.Click += new System.EventHandler(this.dumpButton_Click);
			// 
			// ListLogger
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 15);
			this.ClientSize = new System.Drawing.Size(696, 389);
			this.Controls.Add(this.labelCounter);
			this.Controls.Add(this.checkError);
			this.Controls.Add(this.checkWarn);
			this.Controls.Add(this.checkInfo);
			this.Controls.Add(this.dumpButton);
			this.Controls.Add(this.logListBox);
			this.Controls.Add(this.clearButton);
			this.ControlBox = false;
			this.Name = "ListLogger";
			this.Text = "ListLogger";
			this.ResumeLayout(false);
		}
		#endregion

		private string getNow(){ return DateTime.Now.ToString("T"); }

		/// <summary>
		/// logging
		/// </summary>
		/// <param name="lt">logging type</param>
		/// <param name="message">logging text</param>
		public void logger(LogType lt, string message){
			// Any exception, such as one from touching the controls off the UI thread, is written
			// to the console and the entry is lost.
			try{
				if(lt == LogType.COUNTER){
					labelCounter.Text = message;
					return;
				}
				int e = (int)lt;
				if(checkLogs[e].Checked){
					string tmplog = logtypes[e] + getNow() + "\t" + message;
					// Each entry costs its length plus 2 for the "\r\n" written before it.
					// Eviction removes the first item's length plus 2 from the front of the
					// buffer, so a 30-character oldest line frees 32 characters. This keeps the
					// list and the buffer in step.
					while(logsb.Length + tmplog.Length + 2 > LOG_CAPACITY){
						string ss = logListBox.Items[0].ToString();
						logsb.Remove(0, ss.Length+2);
						logListBox.Items.Remove(logListBox.Items[0]);
					}
					logsb.Append("\r\n");
					logsb.Append(tmplog);
					logListBox.Items.Add(tmplog);
				}
			}
			catch(Exception e){ System.Console.Out.WriteLine(e.Message); }
		}

		private void clearButton_Click(object sender, System.EventArgs e) {
			// After a clear, Copy Logs puts an empty string on the clipboard.
			logsb = new System.Text.StringBuilder();
			logListBox.Items.Clear();	
		}

		private void dumpButton_Click(object sender, System.EventArgs e) {
			// The copied text starts with "\r\n", because each entry is prefixed rather than
			// suffixed.
			Clipboard.SetDataObject(logsb.ToString());	
		}
	}
}
