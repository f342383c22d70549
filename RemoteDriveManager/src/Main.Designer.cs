using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Remote_Drive_Manager
{
    public partial class Main : Form
    {
        #region Windows Form 設計工具產生的程式碼

        /// <summary>
        /// 設計工具支援所需的方法 - 不要使用程式碼編輯器修改
        /// 這個方法的內容。
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Main));
            this.checkBox_MySyncFolder = new System.Windows.Forms.CheckBox();
            this.checkBox_MyCollectionx = new System.Windows.Forms.CheckBox();
            this.comboBox_MySync = new System.Windows.Forms.ComboBox();
            this.comboBox_MyColl = new System.Windows.Forms.ComboBox();
            this.button_Login = new System.Windows.Forms.Button();
            this.button_Back = new System.Windows.Forms.Button();
            this.label_DriveLatter_MySync = new System.Windows.Forms.Label();
            this.label_DriveLatter_MyCollection = new System.Windows.Forms.Label();
            this.checkBox_Collaboration = new System.Windows.Forms.CheckBox();
            this.label_DriveLatter_Collaboration = new System.Windows.Forms.Label();
            this.comboBox_Collab = new System.Windows.Forms.ComboBox();
            this.notifyIcon1 = new System.Windows.Forms.NotifyIcon(this.components);
            this.checkBox_AutoMount = new System.Windows.Forms.CheckBox();
            this.timer_notifyIcon = new System.Windows.Forms.Timer(this.components);
            this.pictureBox_Title = new System.Windows.Forms.PictureBox();
            this.panel_OP = new System.Windows.Forms.Panel();
            this.label4 = new System.Windows.Forms.Label();
            this.label_SG = new System.Windows.Forms.Label();
            this.textBox_SG = new System.Windows.Forms.TextBox();
            this.label_DL_MySync = new System.Windows.Forms.Label();
            this.label_DL_Collab = new System.Windows.Forms.Label();
            this.label_DL_MyColl = new System.Windows.Forms.Label();
            this.label_VL_MySync = new System.Windows.Forms.Label();
            this.textBox_VL_MySync = new System.Windows.Forms.TextBox();
            this.textBox_VL_Collab = new System.Windows.Forms.TextBox();
            this.label_VL_Collab = new System.Windows.Forms.Label();
            this.textBox_VL_MyColl = new System.Windows.Forms.TextBox();
            this.label_VL_MyColl = new System.Windows.Forms.Label();
            this.panel_MySync = new System.Windows.Forms.Panel();
            this.panel_MyColl = new System.Windows.Forms.Panel();
            this.panel_Collab = new System.Windows.Forms.Panel();
            this.panel_SG = new System.Windows.Forms.Panel();
            this.linkLabel_SAML = new System.Windows.Forms.LinkLabel();
            this.label_SAML = new System.Windows.Forms.Label();
            this.panel_UidPwd = new System.Windows.Forms.Panel();
            this.linkLabel_ForgotPWD = new System.Windows.Forms.LinkLabel();
            this.textBox_Password = new System.Windows.Forms.TextBox();
            this.textBox_userID = new System.Windows.Forms.TextBox();
            this.label_PWD = new System.Windows.Forms.Label();
            this.label_UID = new System.Windows.Forms.Label();
            this.notifyIcon2 = new System.Windows.Forms.NotifyIcon(this.components);
            this.timer_Hide = new System.Windows.Forms.Timer(this.components);
            this.timer_Login = new System.Windows.Forms.Timer(this.components);
            this.timer_AccountStatusCheck = new System.Windows.Forms.Timer(this.components);
            this.panel_panels = new System.Windows.Forms.Panel();
            this.panel508 = new System.Windows.Forms.Panel();
            this.pictureBox508 = new System.Windows.Forms.PictureBox();
            this.label_508 = new System.Windows.Forms.Label();
            this.textBox508 = new System.Windows.Forms.TextBox();
            this.panel_PjSpace = new System.Windows.Forms.Panel();
            this.checkBox_PjSpace = new System.Windows.Forms.CheckBox();
            this.label_DriveLetter_PjSpace = new System.Windows.Forms.Label();
            this.comboBox_PjSpace = new System.Windows.Forms.ComboBox();
            this.label_DL_PjSpace = new System.Windows.Forms.Label();
            this.label_VL_PjSpace = new System.Windows.Forms.Label();
            this.textBox_VL_PjSpace = new System.Windows.Forms.TextBox();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox_Title)).BeginInit();
            this.panel_OP.SuspendLayout();
            this.panel_MySync.SuspendLayout();
            this.panel_MyColl.SuspendLayout();
            this.panel_Collab.SuspendLayout();
            this.panel_SG.SuspendLayout();
            this.panel_UidPwd.SuspendLayout();
            this.panel508.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox508)).BeginInit();
            this.panel_PjSpace.SuspendLayout();
            this.SuspendLayout();
            // 
            // checkBox_MySyncFolder
            // 
            this.checkBox_MySyncFolder.AutoSize = true;
            this.checkBox_MySyncFolder.Checked = true;
            this.checkBox_MySyncFolder.CheckState = System.Windows.Forms.CheckState.Checked;
            this.checkBox_MySyncFolder.Font = new System.Drawing.Font("微軟正黑體", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(136)));
            this.checkBox_MySyncFolder.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(95)))), ((int)(((byte)(95)))), ((int)(((byte)(95)))));
            this.checkBox_MySyncFolder.Location = new System.Drawing.Point(48, 7);
            this.checkBox_MySyncFolder.Name = "checkBox_MySyncFolder";
            this.checkBox_MySyncFolder.Size = new System.Drawing.Size(248, 23);
            this.checkBox_MySyncFolder.TabIndex = 20;
            this.checkBox_MySyncFolder.Text = "Connect to the MySyncFolder";
            this.checkBox_MySyncFolder.UseVisualStyleBackColor = true;
            this.checkBox_MySyncFolder.CheckedChanged += new System.EventHandler(this.checkBox_MySyncFolder_CheckedChanged);
            // 
            // checkBox_MyCollectionx
            // 
            this.checkBox_MyCollectionx.AutoSize = true;
            this.checkBox_MyCollectionx.Font = new System.Drawing.Font("微軟正黑體", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(136)));
            this.checkBox_MyCollectionx.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(95)))), ((int)(((byte)(95)))), ((int)(((byte)(95)))));
            this.checkBox_MyCollectionx.Location = new System.Drawing.Point(48, 7);
            this.checkBox_MyCollectionx.Name = "checkBox_MyCollectionx";
            this.checkBox_MyCollectionx.Size = new System.Drawing.Size(243, 23);
            this.checkBox_MyCollectionx.TabIndex = 10;
            this.checkBox_MyCollectionx.Text = " Connect to the Mycollection";
            this.checkBox_MyCollectionx.UseVisualStyleBackColor = true;
            // 
            // comboBox_MySync
            // 
            this.comboBox_MySync.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(250)))), ((int)(((byte)(251)))), ((int)(((byte)(251)))));
            this.comboBox_MySync.FormattingEnabled = true;
            this.comboBox_MySync.Location = new System.Drawing.Point(98, 52);
            this.comboBox_MySync.Name = "comboBox_MySync";
            this.comboBox_MySync.Size = new System.Drawing.Size(55, 23);
            this.comboBox_MySync.TabIndex = 21;
            this.comboBox_MySync.SelectedIndexChanged += new System.EventHandler(this.comboBox1_SelectedIndexChanged);
            // 
            // comboBox_MyColl
            // 
            this.comboBox_MyColl.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(250)))), ((int)(((byte)(251)))), ((int)(((byte)(251)))));
            this.comboBox_MyColl.FormattingEnabled = true;
            this.comboBox_MyColl.Location = new System.Drawing.Point(97, 52);
            this.comboBox_MyColl.Name = "comboBox_MyColl";
            this.comboBox_MyColl.Size = new System.Drawing.Size(55, 23);
            this.comboBox_MyColl.TabIndex = 11;
            this.comboBox_MyColl.SelectedIndexChanged += new System.EventHandler(this.comboBox2_SelectedIndexChanged);
            // 
            // button_Login
            // 
            this.button_Login.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.button_Login.ForeColor = System.Drawing.Color.White;
            this.button_Login.Location = new System.Drawing.Point(352, 9);
            this.button_Login.Name = "button_Login";
            this.button_Login.Size = new System.Drawing.Size(96, 26);
            this.button_Login.TabIndex = 8;
            this.button_Login.Text = "Login";
            this.button_Login.UseVisualStyleBackColor = true;
            this.button_Login.Click += new System.EventHandler(this.button1_Click);
            // 
            // button_Back
            // 
            this.button_Back.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.button_Back.ForeColor = System.Drawing.Color.White;
            this.button_Back.Location = new System.Drawing.Point(251, 9);
            this.button_Back.Name = "button_Back";
            this.button_Back.Size = new System.Drawing.Size(96, 26);
            this.button_Back.TabIndex = 9;
            this.button_Back.Text = "back";
            this.button_Back.UseVisualStyleBackColor = true;
            this.button_Back.Visible = false;
            this.button_Back.Click += new System.EventHandler(this.button2_Click);
            // 
            // label_DriveLatter_MySync
            // 
            this.label_DriveLatter_MySync.AutoSize = true;
            this.label_DriveLatter_MySync.Location = new System.Drawing.Point(67, 57);
            this.label_DriveLatter_MySync.Name = "label_DriveLatter_MySync";
            this.label_DriveLatter_MySync.Size = new System.Drawing.Size(21, 15);
            this.label_DriveLatter_MySync.TabIndex = 11;
            this.label_DriveLatter_MySync.Text = "X:";
            this.label_DriveLatter_MySync.TextChanged += new System.EventHandler(this.label3_TextChanged);
            this.label_DriveLatter_MySync.Click += new System.EventHandler(this.label3_Click);
            // 
            // label_DriveLatter_MyCollection
            // 
            this.label_DriveLatter_MyCollection.AutoSize = true;
            this.label_DriveLatter_MyCollection.Location = new System.Drawing.Point(66, 56);
            this.label_DriveLatter_MyCollection.Name = "label_DriveLatter_MyCollection";
            this.label_DriveLatter_MyCollection.Size = new System.Drawing.Size(21, 15);
            this.label_DriveLatter_MyCollection.TabIndex = 10;
            this.label_DriveLatter_MyCollection.Text = "Y:";
            // 
            // checkBox_Collaboration
            // 
            this.checkBox_Collaboration.AutoSize = true;
            this.checkBox_Collaboration.Font = new System.Drawing.Font("微軟正黑體", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(136)));
            this.checkBox_Collaboration.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(95)))), ((int)(((byte)(95)))), ((int)(((byte)(95)))));
            this.checkBox_Collaboration.Location = new System.Drawing.Point(48, 7);
            this.checkBox_Collaboration.Name = "checkBox_Collaboration";
            this.checkBox_Collaboration.Size = new System.Drawing.Size(106, 23);
            this.checkBox_Collaboration.TabIndex = 30;
            this.checkBox_Collaboration.Text = "共用資料夾";
            this.checkBox_Collaboration.UseVisualStyleBackColor = true;
            // 
            // label_DriveLatter_Collaboration
            // 
            this.label_DriveLatter_Collaboration.AutoSize = true;
            this.label_DriveLatter_Collaboration.Location = new System.Drawing.Point(66, 55);
            this.label_DriveLatter_Collaboration.Name = "label_DriveLatter_Collaboration";
            this.label_DriveLatter_Collaboration.Size = new System.Drawing.Size(20, 15);
            this.label_DriveLatter_Collaboration.TabIndex = 13;
            this.label_DriveLatter_Collaboration.Text = "Z:";
            // 
            // comboBox_Collab
            // 
            this.comboBox_Collab.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(250)))), ((int)(((byte)(251)))), ((int)(((byte)(251)))));
            this.comboBox_Collab.FormattingEnabled = true;
            this.comboBox_Collab.Location = new System.Drawing.Point(97, 52);
            this.comboBox_Collab.Name = "comboBox_Collab";
            this.comboBox_Collab.Size = new System.Drawing.Size(55, 23);
            this.comboBox_Collab.TabIndex = 31;
            this.comboBox_Collab.SelectedIndexChanged += new System.EventHandler(this.comboBox3_SelectedIndexChanged);
            // 
            // notifyIcon1
            // 
            this.notifyIcon1.Text = "RemoteDrive Manager";
            this.notifyIcon1.MouseClick += new System.Windows.Forms.MouseEventHandler(this.notifyIcon1_MouseClick);
            this.notifyIcon1.MouseDoubleClick += new System.Windows.Forms.MouseEventHandler(this.notifyIcon1_MouseDoubleClick);
            // 
            // checkBox_AutoMount
            // 
            this.checkBox_AutoMount.AutoSize = true;
            this.checkBox_AutoMount.ForeColor = System.Drawing.Color.White;
            this.checkBox_AutoMount.Location = new System.Drawing.Point(12, 15);
            this.checkBox_AutoMount.Name = "checkBox_AutoMount";
            this.checkBox_AutoMount.Size = new System.Drawing.Size(206, 19);
            this.checkBox_AutoMount.TabIndex = 7;
            this.checkBox_AutoMount.Text = "Auto start when system reboots";
            this.checkBox_AutoMount.UseVisualStyleBackColor = true;
            this.checkBox_AutoMount.CheckedChanged += new System.EventHandler(this.checkBox_AutoMount_CheckedChanged);
            // 
            // timer_notifyIcon
            // 
            this.timer_notifyIcon.Tick += new System.EventHandler(this.timer_notifyIcon_Tick);
            // 
            // pictureBox_Title
            // 
            this.pictureBox_Title.Dock = System.Windows.Forms.DockStyle.Top;
            this.pictureBox_Title.Image = global::Remote_Drive_Manager.Properties.Resources.remotedrive_img;
            this.pictureBox_Title.Location = new System.Drawing.Point(0, 0);
            this.pictureBox_Title.Name = "pictureBox_Title";
            this.pictureBox_Title.Size = new System.Drawing.Size(462, 159);
            this.pictureBox_Title.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.pictureBox_Title.TabIndex = 16;
            this.pictureBox_Title.TabStop = false;
            // 
            // panel_OP
            // 
            this.panel_OP.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(48)))), ((int)(((byte)(79)))), ((int)(((byte)(135)))));
            this.panel_OP.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.panel_OP.Controls.Add(this.checkBox_AutoMount);
            this.panel_OP.Controls.Add(this.button_Login);
            this.panel_OP.Controls.Add(this.button_Back);
            this.panel_OP.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.panel_OP.Location = new System.Drawing.Point(0, 749);
            this.panel_OP.Name = "panel_OP";
            this.panel_OP.Size = new System.Drawing.Size(462, 43);
            this.panel_OP.TabIndex = 52;
            // 
            // label4
            // 
            this.label4.Font = new System.Drawing.Font("新細明體", 15.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(136)));
            this.label4.Location = new System.Drawing.Point(442, 12);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(10, 10);
            this.label4.TabIndex = 18;
            this.label4.Text = "A hard disk extension as well as File Manager on cloud.";
            this.label4.Visible = false;
            // 
            // label_SG
            // 
            this.label_SG.AutoSize = true;
            this.label_SG.Font = new System.Drawing.Font("微軟正黑體", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(136)));
            this.label_SG.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(95)))), ((int)(((byte)(95)))), ((int)(((byte)(95)))));
            this.label_SG.Location = new System.Drawing.Point(35, 5);
            this.label_SG.Name = "label_SG";
            this.label_SG.Size = new System.Drawing.Size(114, 19);
            this.label_SG.TabIndex = 19;
            this.label_SG.Text = "請輸入服務網址";
            // 
            // textBox_SG
            // 
            this.textBox_SG.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(250)))), ((int)(((byte)(251)))), ((int)(((byte)(251)))));
            this.textBox_SG.Location = new System.Drawing.Point(38, 25);
            this.textBox_SG.Name = "textBox_SG";
            this.textBox_SG.Size = new System.Drawing.Size(389, 25);
            this.textBox_SG.TabIndex = 4;
            // 
            // label_DL_MySync
            // 
            this.label_DL_MySync.AutoSize = true;
            this.label_DL_MySync.Font = new System.Drawing.Font("微軟正黑體", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(136)));
            this.label_DL_MySync.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(95)))), ((int)(((byte)(95)))), ((int)(((byte)(95)))));
            this.label_DL_MySync.Location = new System.Drawing.Point(67, 31);
            this.label_DL_MySync.Name = "label_DL_MySync";
            this.label_DL_MySync.Size = new System.Drawing.Size(95, 19);
            this.label_DL_MySync.TabIndex = 21;
            this.label_DL_MySync.Text = "Drive Latter";
            // 
            // label_DL_Collab
            // 
            this.label_DL_Collab.AutoSize = true;
            this.label_DL_Collab.Font = new System.Drawing.Font("微軟正黑體", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(136)));
            this.label_DL_Collab.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(95)))), ((int)(((byte)(95)))), ((int)(((byte)(95)))));
            this.label_DL_Collab.Location = new System.Drawing.Point(67, 31);
            this.label_DL_Collab.Name = "label_DL_Collab";
            this.label_DL_Collab.Size = new System.Drawing.Size(95, 19);
            this.label_DL_Collab.TabIndex = 22;
            this.label_DL_Collab.Text = "Drive Latter";
            // 
            // label_DL_MyColl
            // 
            this.label_DL_MyColl.AutoSize = true;
            this.label_DL_MyColl.Font = new System.Drawing.Font("微軟正黑體", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(136)));
            this.label_DL_MyColl.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(95)))), ((int)(((byte)(95)))), ((int)(((byte)(95)))));
            this.label_DL_MyColl.Location = new System.Drawing.Point(68, 31);
            this.label_DL_MyColl.Name = "label_DL_MyColl";
            this.label_DL_MyColl.Size = new System.Drawing.Size(95, 19);
            this.label_DL_MyColl.TabIndex = 23;
            this.label_DL_MyColl.Text = "Drive Latter";
            // 
            // label_VL_MySync
            // 
            this.label_VL_MySync.AutoSize = true;
            this.label_VL_MySync.Font = new System.Drawing.Font("微軟正黑體", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(136)));
            this.label_VL_MySync.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(95)))), ((int)(((byte)(95)))), ((int)(((byte)(95)))));
            this.label_VL_MySync.Location = new System.Drawing.Point(195, 31);
            this.label_VL_MySync.Name = "label_VL_MySync";
            this.label_VL_MySync.Size = new System.Drawing.Size(108, 19);
            this.label_VL_MySync.TabIndex = 24;
            this.label_VL_MySync.Text = "Volume Label";
            // 
            // textBox_VL_MySync
            // 
            this.textBox_VL_MySync.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(250)))), ((int)(((byte)(251)))), ((int)(((byte)(251)))));
            this.textBox_VL_MySync.Location = new System.Drawing.Point(194, 52);
            this.textBox_VL_MySync.MaxLength = 30;
            this.textBox_VL_MySync.Name = "textBox_VL_MySync";
            this.textBox_VL_MySync.Size = new System.Drawing.Size(124, 25);
            this.textBox_VL_MySync.TabIndex = 22;
            // 
            // textBox_VL_Collab
            // 
            this.textBox_VL_Collab.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(250)))), ((int)(((byte)(251)))), ((int)(((byte)(251)))));
            this.textBox_VL_Collab.Location = new System.Drawing.Point(193, 52);
            this.textBox_VL_Collab.MaxLength = 30;
            this.textBox_VL_Collab.Name = "textBox_VL_Collab";
            this.textBox_VL_Collab.Size = new System.Drawing.Size(124, 25);
            this.textBox_VL_Collab.TabIndex = 32;
            // 
            // label_VL_Collab
            // 
            this.label_VL_Collab.AutoSize = true;
            this.label_VL_Collab.Font = new System.Drawing.Font("微軟正黑體", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(136)));
            this.label_VL_Collab.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(95)))), ((int)(((byte)(95)))), ((int)(((byte)(95)))));
            this.label_VL_Collab.Location = new System.Drawing.Point(194, 31);
            this.label_VL_Collab.Name = "label_VL_Collab";
            this.label_VL_Collab.Size = new System.Drawing.Size(108, 19);
            this.label_VL_Collab.TabIndex = 26;
            this.label_VL_Collab.Text = "Volume Label";
            // 
            // textBox_VL_MyColl
            // 
            this.textBox_VL_MyColl.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(250)))), ((int)(((byte)(251)))), ((int)(((byte)(251)))));
            this.textBox_VL_MyColl.Location = new System.Drawing.Point(193, 52);
            this.textBox_VL_MyColl.MaxLength = 30;
            this.textBox_VL_MyColl.Name = "textBox_VL_MyColl";
            this.textBox_VL_MyColl.Size = new System.Drawing.Size(124, 25);
            this.textBox_VL_MyColl.TabIndex = 12;
            // 
            // label_VL_MyColl
            // 
            this.label_VL_MyColl.AutoSize = true;
            this.label_VL_MyColl.Font = new System.Drawing.Font("微軟正黑體", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(136)));
            this.label_VL_MyColl.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(95)))), ((int)(((byte)(95)))), ((int)(((byte)(95)))));
            this.label_VL_MyColl.Location = new System.Drawing.Point(194, 31);
            this.label_VL_MyColl.Name = "label_VL_MyColl";
            this.label_VL_MyColl.Size = new System.Drawing.Size(108, 19);
            this.label_VL_MyColl.TabIndex = 28;
            this.label_VL_MyColl.Text = "Volume Label";
            // 
            // panel_MySync
            // 
            this.panel_MySync.BackColor = System.Drawing.Color.Transparent;
            this.panel_MySync.Controls.Add(this.checkBox_MySyncFolder);
            this.panel_MySync.Controls.Add(this.comboBox_MySync);
            this.panel_MySync.Controls.Add(this.label_DriveLatter_MySync);
            this.panel_MySync.Controls.Add(this.label_DL_MySync);
            this.panel_MySync.Controls.Add(this.label_VL_MySync);
            this.panel_MySync.Controls.Add(this.textBox_VL_MySync);
            this.panel_MySync.Dock = System.Windows.Forms.DockStyle.Top;
            this.panel_MySync.Location = new System.Drawing.Point(0, 441);
            this.panel_MySync.Name = "panel_MySync";
            this.panel_MySync.Size = new System.Drawing.Size(462, 82);
            this.panel_MySync.TabIndex = 53;
            // 
            // panel_MyColl
            // 
            this.panel_MyColl.BackColor = System.Drawing.Color.Transparent;
            this.panel_MyColl.Controls.Add(this.checkBox_MyCollectionx);
            this.panel_MyColl.Controls.Add(this.label_VL_MyColl);
            this.panel_MyColl.Controls.Add(this.label_DL_MyColl);
            this.panel_MyColl.Controls.Add(this.textBox_VL_MyColl);
            this.panel_MyColl.Controls.Add(this.comboBox_MyColl);
            this.panel_MyColl.Controls.Add(this.label_DriveLatter_MyCollection);
            this.panel_MyColl.Dock = System.Windows.Forms.DockStyle.Top;
            this.panel_MyColl.Location = new System.Drawing.Point(0, 359);
            this.panel_MyColl.Name = "panel_MyColl";
            this.panel_MyColl.Size = new System.Drawing.Size(462, 82);
            this.panel_MyColl.TabIndex = 54;
            // 
            // panel_Collab
            // 
            this.panel_Collab.BackColor = System.Drawing.Color.Transparent;
            this.panel_Collab.Controls.Add(this.checkBox_Collaboration);
            this.panel_Collab.Controls.Add(this.label_DriveLatter_Collaboration);
            this.panel_Collab.Controls.Add(this.comboBox_Collab);
            this.panel_Collab.Controls.Add(this.label_DL_Collab);
            this.panel_Collab.Controls.Add(this.label_VL_Collab);
            this.panel_Collab.Controls.Add(this.textBox_VL_Collab);
            this.panel_Collab.Dock = System.Windows.Forms.DockStyle.Top;
            this.panel_Collab.Location = new System.Drawing.Point(0, 523);
            this.panel_Collab.Name = "panel_Collab";
            this.panel_Collab.Size = new System.Drawing.Size(462, 82);
            this.panel_Collab.TabIndex = 55;
            // 
            // panel_SG
            // 
            this.panel_SG.BackColor = System.Drawing.Color.Transparent;
            this.panel_SG.Controls.Add(this.linkLabel_SAML);
            this.panel_SG.Controls.Add(this.label_SAML);
            this.panel_SG.Controls.Add(this.label_SG);
            this.panel_SG.Controls.Add(this.textBox_SG);
            this.panel_SG.Dock = System.Windows.Forms.DockStyle.Top;
            this.panel_SG.Location = new System.Drawing.Point(0, 279);
            this.panel_SG.Name = "panel_SG";
            this.panel_SG.Size = new System.Drawing.Size(462, 80);
            this.panel_SG.TabIndex = 51;
            // 
            // linkLabel_SAML
            // 
            this.linkLabel_SAML.ActiveLinkColor = System.Drawing.Color.Blue;
            this.linkLabel_SAML.Font = new System.Drawing.Font("微軟正黑體", 9F, System.Drawing.FontStyle.Bold);
            this.linkLabel_SAML.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(95)))), ((int)(((byte)(95)))), ((int)(((byte)(95)))));
            this.linkLabel_SAML.LinkColor = System.Drawing.Color.FromArgb(((int)(((byte)(56)))), ((int)(((byte)(129)))), ((int)(((byte)(219)))));
            this.linkLabel_SAML.Location = new System.Drawing.Point(38, 52);
            this.linkLabel_SAML.Name = "linkLabel_SAML";
            this.linkLabel_SAML.Size = new System.Drawing.Size(386, 22);
            this.linkLabel_SAML.TabIndex = 5;
            this.linkLabel_SAML.TabStop = true;
            this.linkLabel_SAML.Text = "單一登入";
            this.linkLabel_SAML.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.linkLabel_SAML.VisitedLinkColor = System.Drawing.Color.Blue;
            this.linkLabel_SAML.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkLabel_SAML_LinkClicked);
            // 
            // label_SAML
            // 
            this.label_SAML.AutoSize = true;
            this.label_SAML.Font = new System.Drawing.Font("微軟正黑體", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(136)));
            this.label_SAML.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(95)))), ((int)(((byte)(95)))), ((int)(((byte)(95)))));
            this.label_SAML.Location = new System.Drawing.Point(35, 5);
            this.label_SAML.Name = "label_SAML";
            this.label_SAML.Size = new System.Drawing.Size(69, 19);
            this.label_SAML.TabIndex = 22;
            this.label_SAML.Text = "單一登入";
            this.label_SAML.Visible = false;
            // 
            // panel_UidPwd
            // 
            this.panel_UidPwd.BackColor = System.Drawing.Color.White;
            this.panel_UidPwd.Controls.Add(this.linkLabel_ForgotPWD);
            this.panel_UidPwd.Controls.Add(this.textBox_Password);
            this.panel_UidPwd.Controls.Add(this.textBox_userID);
            this.panel_UidPwd.Controls.Add(this.label_PWD);
            this.panel_UidPwd.Controls.Add(this.label_UID);
            this.panel_UidPwd.Controls.Add(this.label4);
            this.panel_UidPwd.Dock = System.Windows.Forms.DockStyle.Top;
            this.panel_UidPwd.Location = new System.Drawing.Point(0, 159);
            this.panel_UidPwd.Name = "panel_UidPwd";
            this.panel_UidPwd.Size = new System.Drawing.Size(462, 120);
            this.panel_UidPwd.TabIndex = 50;
            this.panel_UidPwd.Paint += new System.Windows.Forms.PaintEventHandler(this.panel6_Paint);
            this.panel_UidPwd.MouseHover += new System.EventHandler(this.panel6_MouseHover);
            // 
            // linkLabel_ForgotPWD
            // 
            this.linkLabel_ForgotPWD.ActiveLinkColor = System.Drawing.Color.Blue;
            this.linkLabel_ForgotPWD.Font = new System.Drawing.Font("微軟正黑體", 9F, System.Drawing.FontStyle.Bold);
            this.linkLabel_ForgotPWD.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(95)))), ((int)(((byte)(95)))), ((int)(((byte)(95)))));
            this.linkLabel_ForgotPWD.LinkColor = System.Drawing.Color.FromArgb(((int)(((byte)(56)))), ((int)(((byte)(129)))), ((int)(((byte)(219)))));
            this.linkLabel_ForgotPWD.Location = new System.Drawing.Point(36, 96);
            this.linkLabel_ForgotPWD.Name = "linkLabel_ForgotPWD";
            this.linkLabel_ForgotPWD.Size = new System.Drawing.Size(386, 22);
            this.linkLabel_ForgotPWD.TabIndex = 3;
            this.linkLabel_ForgotPWD.TabStop = true;
            this.linkLabel_ForgotPWD.Text = "忘記";
            this.linkLabel_ForgotPWD.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.linkLabel_ForgotPWD.VisitedLinkColor = System.Drawing.Color.Blue;
            this.linkLabel_ForgotPWD.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkLabel_ForgotPWD_LinkClicked);
            // 
            // textBox_Password
            // 
            this.textBox_Password.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(250)))), ((int)(((byte)(251)))), ((int)(((byte)(251)))));
            this.textBox_Password.Location = new System.Drawing.Point(38, 70);
            this.textBox_Password.Name = "textBox_Password";
            this.textBox_Password.PasswordChar = '*';
            this.textBox_Password.Size = new System.Drawing.Size(389, 25);
            this.textBox_Password.TabIndex = 2;
            // 
            // textBox_userID
            // 
            this.textBox_userID.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(250)))), ((int)(((byte)(251)))), ((int)(((byte)(251)))));
            this.textBox_userID.Location = new System.Drawing.Point(38, 26);
            this.textBox_userID.Name = "textBox_userID";
            this.textBox_userID.Size = new System.Drawing.Size(389, 25);
            this.textBox_userID.TabIndex = 1;
            // 
            // label_PWD
            // 
            this.label_PWD.AutoSize = true;
            this.label_PWD.Font = new System.Drawing.Font("微軟正黑體", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(136)));
            this.label_PWD.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(95)))), ((int)(((byte)(95)))), ((int)(((byte)(95)))));
            this.label_PWD.Location = new System.Drawing.Point(36, 51);
            this.label_PWD.Name = "label_PWD";
            this.label_PWD.Size = new System.Drawing.Size(39, 19);
            this.label_PWD.TabIndex = 20;
            this.label_PWD.Text = "密碼";
            // 
            // label_UID
            // 
            this.label_UID.AutoSize = true;
            this.label_UID.Font = new System.Drawing.Font("微軟正黑體", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(136)));
            this.label_UID.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(95)))), ((int)(((byte)(95)))), ((int)(((byte)(95)))));
            this.label_UID.Location = new System.Drawing.Point(36, 6);
            this.label_UID.Name = "label_UID";
            this.label_UID.Size = new System.Drawing.Size(39, 19);
            this.label_UID.TabIndex = 19;
            this.label_UID.Text = "帳號";
            // 
            // notifyIcon2
            // 
            this.notifyIcon2.Visible = true;
            this.notifyIcon2.BalloonTipClicked += new System.EventHandler(this.notifyIcon2_BalloonTipClicked);
            this.notifyIcon2.DoubleClick += new System.EventHandler(this.notifyIcon2_DoubleClick);
            this.notifyIcon2.MouseClick += new System.Windows.Forms.MouseEventHandler(this.notifyIcon2_MouseClick);
            this.notifyIcon2.MouseDoubleClick += new System.Windows.Forms.MouseEventHandler(this.notifyIcon2_MouseDoubleClick);
            this.notifyIcon2.MouseMove += new System.Windows.Forms.MouseEventHandler(this.notifyIcon2_MouseMove);
            // 
            // timer_Hide
            // 
            this.timer_Hide.Interval = 10;
            this.timer_Hide.Tick += new System.EventHandler(this.timer_Hide_Tick);
            // 
            // timer_Login
            // 
            this.timer_Login.Interval = 5000;
            this.timer_Login.Tick += new System.EventHandler(this.timer_Login_Tick);
            // 
            // timer_AccountStatusCheck
            // 
            this.timer_AccountStatusCheck.Interval = 5000;
            this.timer_AccountStatusCheck.Tick += timer_AccountStatusCheck_Tick;
            // 
            // panel_panels
            // 
            this.panel_panels.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.panel_panels.Location = new System.Drawing.Point(0, 157);
            this.panel_panels.Name = "panel_panels";
            this.panel_panels.Size = new System.Drawing.Size(461, 589);
            this.panel_panels.TabIndex = 56;
            // 
            // panel508
            // 
            this.panel508.BackColor = System.Drawing.Color.Transparent;
            this.panel508.Controls.Add(this.pictureBox508);
            this.panel508.Controls.Add(this.label_508);
            this.panel508.Controls.Add(this.textBox508);
            this.panel508.Dock = System.Windows.Forms.DockStyle.Top;
            this.panel508.Location = new System.Drawing.Point(0, 687);
            this.panel508.Name = "panel508";
            this.panel508.Size = new System.Drawing.Size(462, 62);
            this.panel508.TabIndex = 57;
            // 
            // pictureBox508
            // 
            this.pictureBox508.BackgroundImageLayout = System.Windows.Forms.ImageLayout.None;
            this.pictureBox508.Location = new System.Drawing.Point(192, 6);
            this.pictureBox508.Name = "pictureBox508";
            this.pictureBox508.Size = new System.Drawing.Size(230, 50);
            this.pictureBox508.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.pictureBox508.TabIndex = 20;
            this.pictureBox508.TabStop = false;
            // 
            // label_508
            // 
            this.label_508.AutoSize = true;
            this.label_508.Font = new System.Drawing.Font("微軟正黑體", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(136)));
            this.label_508.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(95)))), ((int)(((byte)(95)))), ((int)(((byte)(95)))));
            this.label_508.Location = new System.Drawing.Point(35, 8);
            this.label_508.Name = "label_508";
            this.label_508.Size = new System.Drawing.Size(99, 19);
            this.label_508.TabIndex = 19;
            this.label_508.Text = "請輸入驗證碼";
            // 
            // textBox508
            // 
            this.textBox508.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(250)))), ((int)(((byte)(251)))), ((int)(((byte)(251)))));
            this.textBox508.Location = new System.Drawing.Point(39, 28);
            this.textBox508.Name = "textBox508";
            this.textBox508.Size = new System.Drawing.Size(147, 25);
            this.textBox508.TabIndex = 6;
            // 
            // panel_PjSpace
            // 
            this.panel_PjSpace.BackColor = System.Drawing.Color.Transparent;
            this.panel_PjSpace.Controls.Add(this.checkBox_PjSpace);
            this.panel_PjSpace.Controls.Add(this.label_DriveLetter_PjSpace);
            this.panel_PjSpace.Controls.Add(this.comboBox_PjSpace);
            this.panel_PjSpace.Controls.Add(this.label_DL_PjSpace);
            this.panel_PjSpace.Controls.Add(this.label_VL_PjSpace);
            this.panel_PjSpace.Controls.Add(this.textBox_VL_PjSpace);
            this.panel_PjSpace.Dock = System.Windows.Forms.DockStyle.Top;
            this.panel_PjSpace.Location = new System.Drawing.Point(0, 605);
            this.panel_PjSpace.Name = "panel_PjSpace";
            this.panel_PjSpace.Size = new System.Drawing.Size(462, 82);
            this.panel_PjSpace.TabIndex = 58;
            // 
            // checkBox_PjSpace
            // 
            this.checkBox_PjSpace.AutoSize = true;
            this.checkBox_PjSpace.Font = new System.Drawing.Font("微軟正黑體", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(136)));
            this.checkBox_PjSpace.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(95)))), ((int)(((byte)(95)))), ((int)(((byte)(95)))));
            this.checkBox_PjSpace.Location = new System.Drawing.Point(48, 7);
            this.checkBox_PjSpace.Name = "checkBox_PjSpace";
            this.checkBox_PjSpace.Size = new System.Drawing.Size(106, 23);
            this.checkBox_PjSpace.TabIndex = 30;
            this.checkBox_PjSpace.Text = "專案資料夾";
            this.checkBox_PjSpace.UseVisualStyleBackColor = true;
            // 
            // label_DriveLetter_PjSpace
            // 
            this.label_DriveLetter_PjSpace.AutoSize = true;
            this.label_DriveLetter_PjSpace.Location = new System.Drawing.Point(66, 55);
            this.label_DriveLetter_PjSpace.Name = "label_DriveLetter_PjSpace";
            this.label_DriveLetter_PjSpace.Size = new System.Drawing.Size(24, 15);
            this.label_DriveLetter_PjSpace.TabIndex = 13;
            this.label_DriveLetter_PjSpace.Text = "W:";
            // 
            // comboBox_PjSpace
            // 
            this.comboBox_PjSpace.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(250)))), ((int)(((byte)(251)))), ((int)(((byte)(251)))));
            this.comboBox_PjSpace.FormattingEnabled = true;
            this.comboBox_PjSpace.Location = new System.Drawing.Point(97, 52);
            this.comboBox_PjSpace.Name = "comboBox_PjSpace";
            this.comboBox_PjSpace.Size = new System.Drawing.Size(55, 23);
            this.comboBox_PjSpace.TabIndex = 31;
            this.comboBox_PjSpace.SelectedIndexChanged += new System.EventHandler(this.comboBox_PjSpace_SelectedIndexChanged);
            // 
            // label_DL_PjSpace
            // 
            this.label_DL_PjSpace.AutoSize = true;
            this.label_DL_PjSpace.Font = new System.Drawing.Font("微軟正黑體", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(136)));
            this.label_DL_PjSpace.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(95)))), ((int)(((byte)(95)))), ((int)(((byte)(95)))));
            this.label_DL_PjSpace.Location = new System.Drawing.Point(67, 31);
            this.label_DL_PjSpace.Name = "label_DL_PjSpace";
            this.label_DL_PjSpace.Size = new System.Drawing.Size(95, 19);
            this.label_DL_PjSpace.TabIndex = 22;
            this.label_DL_PjSpace.Text = "Drive Latter";
            // 
            // label_VL_PjSpace
            // 
            this.label_VL_PjSpace.AutoSize = true;
            this.label_VL_PjSpace.Font = new System.Drawing.Font("微軟正黑體", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(136)));
            this.label_VL_PjSpace.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(95)))), ((int)(((byte)(95)))), ((int)(((byte)(95)))));
            this.label_VL_PjSpace.Location = new System.Drawing.Point(194, 31);
            this.label_VL_PjSpace.Name = "label_VL_PjSpace";
            this.label_VL_PjSpace.Size = new System.Drawing.Size(108, 19);
            this.label_VL_PjSpace.TabIndex = 26;
            this.label_VL_PjSpace.Text = "Volume Label";
            // 
            // textBox_VL_PjSpace
            // 
            this.textBox_VL_PjSpace.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(250)))), ((int)(((byte)(251)))), ((int)(((byte)(251)))));
            this.textBox_VL_PjSpace.Location = new System.Drawing.Point(193, 52);
            this.textBox_VL_PjSpace.MaxLength = 30;
            this.textBox_VL_PjSpace.Name = "textBox_VL_PjSpace";
            this.textBox_VL_PjSpace.Size = new System.Drawing.Size(124, 25);
            this.textBox_VL_PjSpace.TabIndex = 32;
            // 
            // Main
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.BackColor = System.Drawing.Color.White;
            this.ClientSize = new System.Drawing.Size(462, 792);
            this.Controls.Add(this.panel508);
            this.Controls.Add(this.panel_PjSpace);
            this.Controls.Add(this.panel_Collab);
            this.Controls.Add(this.panel_MySync);
            this.Controls.Add(this.panel_MyColl);
            this.Controls.Add(this.panel_SG);
            this.Controls.Add(this.panel_UidPwd);
            this.Controls.Add(this.panel_panels);
            this.Controls.Add(this.pictureBox_Title);
            this.Controls.Add(this.panel_OP);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.Name = "Main";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Remote Drive Manager";
            this.TopMost = true;
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.Main_FormClosing);
            this.Load += new System.EventHandler(this.Main_Load);
            this.SizeChanged += new System.EventHandler(this.Main_SizeChanged);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox_Title)).EndInit();
            this.panel_OP.ResumeLayout(false);
            this.panel_OP.PerformLayout();
            this.panel_MySync.ResumeLayout(false);
            this.panel_MySync.PerformLayout();
            this.panel_MyColl.ResumeLayout(false);
            this.panel_MyColl.PerformLayout();
            this.panel_Collab.ResumeLayout(false);
            this.panel_Collab.PerformLayout();
            this.panel_SG.ResumeLayout(false);
            this.panel_SG.PerformLayout();
            this.panel_UidPwd.ResumeLayout(false);
            this.panel_UidPwd.PerformLayout();
            this.panel508.ResumeLayout(false);
            this.panel508.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox508)).EndInit();
            this.panel_PjSpace.ResumeLayout(false);
            this.panel_PjSpace.PerformLayout();
            this.ResumeLayout(false);

        }

        #endregion
    }
}
