/*
 * A debug window that shows log lines in a list box and keeps the same lines in a text buffer that
 * can be copied to the clipboard. Callers pass a level and a message to logger. A line is kept
 * only while the check box for its level is ticked, and the COUNTER level sets the counter label
 * instead of adding a line. The buffer and the list are trimmed together from the oldest entry, so
 * the buffer stays within LOG_CAPACITY characters.
 */
using System;
using System.Drawing;
using System.Text;
using System.ComponentModel;
using System.Windows.Forms;

namespace RalvoRio.Debug {
  public class ListLogger : Form {
    public enum LogType {
      INFO      = 0,
      WARN      = 1,
      ERROR     = 2,
      COUNTER   = 3,
    };

    /// <summary>
    /// Indexed by the numeric LogType value, so only INFO, WARN and ERROR have a prefix; COUNTER is
    /// handled before this array is read.
    /// </summary>
    private static string[] logtypes = {"[Info ]\t", "[Warn ]\t", "[Error]\t"};
    private Button clearButton;
    private ListBox logListBox;
    private Button dumpButton;
    private CheckBox checkInfo;
    private CheckBox checkWarn;
    private CheckBox checkError;
    private CheckBox[] checkLogs;
    private Label labelCounter;
    /// <summary>
    /// Limit in characters on logsb, counting each entry plus its two-character line break.
    /// </summary>
    private const int LOG_CAPACITY = 1000000;
    private System.ComponentModel.Container components = null;
    private StringBuilder logsb = new StringBuilder();

    public ListLogger() {
      InitializeComponent();
      // Same order as logtypes, so one LogType value indexes both arrays.
      checkLogs = new CheckBox[]{ checkInfo, checkWarn, checkError };
    }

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
      this.checkInfo = new System.Windows.Forms.CheckBox();
      this.checkWarn = new System.Windows.Forms.CheckBox();
      this.checkError = new System.Windows.Forms.CheckBox();
      this.labelCounter = new System.Windows.Forms.Label();
      this.SuspendLayout();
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
      // checkInfo
      // 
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
      this.labelCounter.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
      this.labelCounter.Location = new System.Drawing.Point(16, 360);
      this.labelCounter.Name = "labelCounter";
      this.labelCounter.Size = new System.Drawing.Size(56, 16);
      this.labelCounter.TabIndex = 7;
      this.labelCounter.Text = "0";
      // 
      // ListLogger
      // 
      this.AutoScaleBaseSize = new System.Drawing.Size(5, 15);
      this.ClientSize = new System.Drawing.Size(696, 389);
      this.ControlBox = false;
      this.Controls.Add(this.labelCounter);
      this.Controls.Add(this.checkError);
      this.Controls.Add(this.checkWarn);
      this.Controls.Add(this.checkInfo);
      this.Controls.Add(this.dumpButton);
      this.Controls.Add(this.logListBox);
      this.Controls.Add(this.clearButton);
      this.Name = "ListLogger";
      this.Text = "ListLogger";
      this.ResumeLayout(false);

    }
    #endregion

    private String getNow(){
      return DateTime.Now.ToString("T");
    }

    public void logger(LogType lt, String message){
      try {
        if(lt == LogType.COUNTER) {
          labelCounter.Text = message;
        } else {
          int i = (int) lt;
            if(checkLogs[i].Checked){
              String s = logtypes[i] + getNow() + "\t" + message;
              // Each entry takes its text plus "\r\n" in logsb, so dropping the first list item
              // removes front.Length + 2 characters and keeps the buffer and the list aligned. For
              // example, with 999,990 characters used and a 20-character line, 999,990 + 20 + 2 =
              // 1,000,012 is over the limit, so the oldest entry goes.
              while(logsb.Length + s.Length + 2 > LOG_CAPACITY){
                String front = logListBox.Items[0].ToString();
                logsb.Remove(0, front.Length + 2);
                logListBox.Items.Remove(logListBox.Items[0]);
              }
              logsb.Append("\r\n");
              logsb.Append(s);
              logListBox.Items.Add(s);
            }
        }
      } catch(Exception e) {
        // A level outside 0 to 3, such as a cast value of 7, fails the array index and lands here.
        Console.Out.WriteLine(e.Message);
      }
    }
    
    private void clearButton_Click(object sender, System.EventArgs e) {
      // Clears both stores together, which the trimming loop relies on to keep them aligned.
      logsb = new StringBuilder();
      logListBox.Items.Clear();
    }

    private void dumpButton_Click(object sender, System.EventArgs e) {
      // The copied text starts with a line break, because each entry is prefixed by one.
      Clipboard.SetDataObject(logsb.ToString());
    }
  }
}
