namespace FtpServ2Print
{
    partial class Form1
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form1));
            this.label_printer = new System.Windows.Forms.Label();
            this.button_savesetting = new System.Windows.Forms.Button();
            this.button_runserver = new System.Windows.Forms.Button();
            this.checkBox_runsetting = new System.Windows.Forms.CheckBox();
            this.comboBox_language = new System.Windows.Forms.ComboBox();
            this.label_username = new System.Windows.Forms.Label();
            this.label_password = new System.Windows.Forms.Label();
            this.textBox_username = new System.Windows.Forms.TextBox();
            this.textBox_password = new System.Windows.Forms.TextBox();
            this.test_panel1 = new System.Windows.Forms.Panel();
            this.button_refer = new System.Windows.Forms.Button();
            this.test_label_warn_printer_settng = new System.Windows.Forms.Label();
            this.textBox_savepath = new System.Windows.Forms.TextBox();
            this.checkBox_del_printed_file = new System.Windows.Forms.CheckBox();
            this.test_label_warn_image = new System.Windows.Forms.Label();
            this.label_savepath = new System.Windows.Forms.Label();
            this.test_button_clearlog = new System.Windows.Forms.Button();
            this.button_loadsetting = new System.Windows.Forms.Button();
            this.test_label_warn_setting = new System.Windows.Forms.Label();
            this.test_groupBox_color = new System.Windows.Forms.GroupBox();
            this.test_radioButton_mono = new System.Windows.Forms.RadioButton();
            this.test_radioButton_color = new System.Windows.Forms.RadioButton();
            this.test_textBox_log = new System.Windows.Forms.TextBox();
            this.label_language = new System.Windows.Forms.Label();
            this.test_button_chooseimage = new System.Windows.Forms.Button();
            this.test_textBox_settingfile = new System.Windows.Forms.TextBox();
            this.test_textBox_imagefile = new System.Windows.Forms.TextBox();
            this.test_button_choosesetting = new System.Windows.Forms.Button();
            this.test_comboBox_size = new System.Windows.Forms.ComboBox();
            this.test_comboBox_num = new System.Windows.Forms.ComboBox();
            this.test_button_print = new System.Windows.Forms.Button();
            this.test_label_num = new System.Windows.Forms.Label();
            this.test_label_size = new System.Windows.Forms.Label();
            this.test_button_loadprinterlist = new System.Windows.Forms.Button();
            this.label_port = new System.Windows.Forms.Label();
            this.textBox_port = new System.Windows.Forms.TextBox();
            this.comboBox_printer = new System.Windows.Forms.ComboBox();
            this.textBox_ip = new System.Windows.Forms.TextBox();
            this.label_ip = new System.Windows.Forms.Label();
            this.groupBox_network = new System.Windows.Forms.GroupBox();
            this.groupBox_printer = new System.Windows.Forms.GroupBox();
            this.button_cancel = new System.Windows.Forms.Button();
            this.notifyIcon1 = new System.Windows.Forms.NotifyIcon(this.components);
            this.contextMenuStrip1 = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.ToolStripMenuItem_Setup = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.ToolStripMenuItem_Exit = new System.Windows.Forms.ToolStripMenuItem();
            this.test_panel1.SuspendLayout();
            this.test_groupBox_color.SuspendLayout();
            this.groupBox_network.SuspendLayout();
            this.groupBox_printer.SuspendLayout();
            this.contextMenuStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // label_printer
            // 
            resources.ApplyResources(this.label_printer, "label_printer");
            this.label_printer.Name = "label_printer";
            // 
            // button_savesetting
            // 
            resources.ApplyResources(this.button_savesetting, "button_savesetting");
            this.button_savesetting.Name = "button_savesetting";
            this.button_savesetting.UseVisualStyleBackColor = true;
            this.button_savesetting.Click += new System.EventHandler(this.button_savesetting_Click);
            // 
            // button_runserver
            // 
            resources.ApplyResources(this.button_runserver, "button_runserver");
            this.button_runserver.Name = "button_runserver";
            this.button_runserver.TabStop = false;
            this.button_runserver.UseVisualStyleBackColor = true;
            this.button_runserver.Click += new System.EventHandler(this.button_runserver_Click);
            // 
            // checkBox_runsetting
            // 
            resources.ApplyResources(this.checkBox_runsetting, "checkBox_runsetting");
            this.checkBox_runsetting.Checked = true;
            this.checkBox_runsetting.CheckState = System.Windows.Forms.CheckState.Checked;
            this.checkBox_runsetting.Name = "checkBox_runsetting";
            this.checkBox_runsetting.TabStop = false;
            this.checkBox_runsetting.UseVisualStyleBackColor = true;
            // 
            // comboBox_language
            // 
            this.comboBox_language.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBox_language.FormattingEnabled = true;
            resources.ApplyResources(this.comboBox_language, "comboBox_language");
            this.comboBox_language.Name = "comboBox_language";
            this.comboBox_language.TabStop = false;
            this.comboBox_language.SelectedIndexChanged += new System.EventHandler(this.comboBox_language_SelectedIndexChanged);
            // 
            // label_username
            // 
            resources.ApplyResources(this.label_username, "label_username");
            this.label_username.Name = "label_username";
            // 
            // label_password
            // 
            resources.ApplyResources(this.label_password, "label_password");
            this.label_password.Name = "label_password";
            // 
            // textBox_username
            // 
            resources.ApplyResources(this.textBox_username, "textBox_username");
            this.textBox_username.Name = "textBox_username";
            // 
            // textBox_password
            // 
            resources.ApplyResources(this.textBox_password, "textBox_password");
            this.textBox_password.Name = "textBox_password";
            // 
            // test_panel1
            // 
            this.test_panel1.BackColor = System.Drawing.SystemColors.ControlLight;
            this.test_panel1.Controls.Add(this.button_refer);
            this.test_panel1.Controls.Add(this.test_label_warn_printer_settng);
            this.test_panel1.Controls.Add(this.textBox_savepath);
            this.test_panel1.Controls.Add(this.checkBox_del_printed_file);
            this.test_panel1.Controls.Add(this.test_label_warn_image);
            this.test_panel1.Controls.Add(this.label_savepath);
            this.test_panel1.Controls.Add(this.test_button_clearlog);
            this.test_panel1.Controls.Add(this.button_loadsetting);
            this.test_panel1.Controls.Add(this.test_label_warn_setting);
            this.test_panel1.Controls.Add(this.test_groupBox_color);
            this.test_panel1.Controls.Add(this.test_textBox_log);
            this.test_panel1.Controls.Add(this.label_language);
            this.test_panel1.Controls.Add(this.test_button_chooseimage);
            this.test_panel1.Controls.Add(this.test_textBox_settingfile);
            this.test_panel1.Controls.Add(this.test_textBox_imagefile);
            this.test_panel1.Controls.Add(this.button_runserver);
            this.test_panel1.Controls.Add(this.checkBox_runsetting);
            this.test_panel1.Controls.Add(this.test_button_choosesetting);
            this.test_panel1.Controls.Add(this.test_comboBox_size);
            this.test_panel1.Controls.Add(this.test_comboBox_num);
            this.test_panel1.Controls.Add(this.test_button_print);
            this.test_panel1.Controls.Add(this.comboBox_language);
            this.test_panel1.Controls.Add(this.test_label_num);
            this.test_panel1.Controls.Add(this.test_label_size);
            this.test_panel1.Controls.Add(this.test_button_loadprinterlist);
            resources.ApplyResources(this.test_panel1, "test_panel1");
            this.test_panel1.Name = "test_panel1";
            // 
            // button_refer
            // 
            resources.ApplyResources(this.button_refer, "button_refer");
            this.button_refer.Name = "button_refer";
            this.button_refer.TabStop = false;
            this.button_refer.UseVisualStyleBackColor = true;
            this.button_refer.Click += new System.EventHandler(this.button_refer_Click);
            // 
            // test_label_warn_printer_settng
            // 
            resources.ApplyResources(this.test_label_warn_printer_settng, "test_label_warn_printer_settng");
            this.test_label_warn_printer_settng.Name = "test_label_warn_printer_settng";
            // 
            // textBox_savepath
            // 
            resources.ApplyResources(this.textBox_savepath, "textBox_savepath");
            this.textBox_savepath.Name = "textBox_savepath";
            this.textBox_savepath.TabStop = false;
            // 
            // checkBox_del_printed_file
            // 
            resources.ApplyResources(this.checkBox_del_printed_file, "checkBox_del_printed_file");
            this.checkBox_del_printed_file.Checked = true;
            this.checkBox_del_printed_file.CheckState = System.Windows.Forms.CheckState.Checked;
            this.checkBox_del_printed_file.Name = "checkBox_del_printed_file";
            this.checkBox_del_printed_file.TabStop = false;
            this.checkBox_del_printed_file.UseVisualStyleBackColor = true;
            // 
            // test_label_warn_image
            // 
            resources.ApplyResources(this.test_label_warn_image, "test_label_warn_image");
            this.test_label_warn_image.Name = "test_label_warn_image";
            // 
            // label_savepath
            // 
            resources.ApplyResources(this.label_savepath, "label_savepath");
            this.label_savepath.Name = "label_savepath";
            // 
            // test_button_clearlog
            // 
            resources.ApplyResources(this.test_button_clearlog, "test_button_clearlog");
            this.test_button_clearlog.Name = "test_button_clearlog";
            this.test_button_clearlog.TabStop = false;
            this.test_button_clearlog.UseVisualStyleBackColor = true;
            this.test_button_clearlog.Click += new System.EventHandler(this.test_button_clearlog_Click);
            // 
            // button_loadsetting
            // 
            resources.ApplyResources(this.button_loadsetting, "button_loadsetting");
            this.button_loadsetting.Name = "button_loadsetting";
            this.button_loadsetting.TabStop = false;
            this.button_loadsetting.UseVisualStyleBackColor = true;
            this.button_loadsetting.Click += new System.EventHandler(this.button_loadsetting_Click);
            // 
            // test_label_warn_setting
            // 
            resources.ApplyResources(this.test_label_warn_setting, "test_label_warn_setting");
            this.test_label_warn_setting.Name = "test_label_warn_setting";
            // 
            // test_groupBox_color
            // 
            this.test_groupBox_color.Controls.Add(this.test_radioButton_mono);
            this.test_groupBox_color.Controls.Add(this.test_radioButton_color);
            resources.ApplyResources(this.test_groupBox_color, "test_groupBox_color");
            this.test_groupBox_color.Name = "test_groupBox_color";
            this.test_groupBox_color.TabStop = false;
            // 
            // test_radioButton_mono
            // 
            resources.ApplyResources(this.test_radioButton_mono, "test_radioButton_mono");
            this.test_radioButton_mono.Checked = true;
            this.test_radioButton_mono.Name = "test_radioButton_mono";
            this.test_radioButton_mono.TabStop = true;
            this.test_radioButton_mono.UseVisualStyleBackColor = true;
            // 
            // test_radioButton_color
            // 
            resources.ApplyResources(this.test_radioButton_color, "test_radioButton_color");
            this.test_radioButton_color.Name = "test_radioButton_color";
            this.test_radioButton_color.UseVisualStyleBackColor = true;
            // 
            // test_textBox_log
            // 
            resources.ApplyResources(this.test_textBox_log, "test_textBox_log");
            this.test_textBox_log.Name = "test_textBox_log";
            this.test_textBox_log.ReadOnly = true;
            this.test_textBox_log.TabStop = false;
            // 
            // label_language
            // 
            resources.ApplyResources(this.label_language, "label_language");
            this.label_language.Name = "label_language";
            // 
            // test_button_chooseimage
            // 
            resources.ApplyResources(this.test_button_chooseimage, "test_button_chooseimage");
            this.test_button_chooseimage.Name = "test_button_chooseimage";
            this.test_button_chooseimage.TabStop = false;
            this.test_button_chooseimage.UseVisualStyleBackColor = true;
            this.test_button_chooseimage.Click += new System.EventHandler(this.test_button_chooseimage_Click);
            // 
            // test_textBox_settingfile
            // 
            resources.ApplyResources(this.test_textBox_settingfile, "test_textBox_settingfile");
            this.test_textBox_settingfile.Name = "test_textBox_settingfile";
            this.test_textBox_settingfile.TabStop = false;
            // 
            // test_textBox_imagefile
            // 
            resources.ApplyResources(this.test_textBox_imagefile, "test_textBox_imagefile");
            this.test_textBox_imagefile.Name = "test_textBox_imagefile";
            this.test_textBox_imagefile.TabStop = false;
            // 
            // test_button_choosesetting
            // 
            resources.ApplyResources(this.test_button_choosesetting, "test_button_choosesetting");
            this.test_button_choosesetting.Name = "test_button_choosesetting";
            this.test_button_choosesetting.TabStop = false;
            this.test_button_choosesetting.UseVisualStyleBackColor = true;
            this.test_button_choosesetting.Click += new System.EventHandler(this.test_button_choosesetting_Click);
            // 
            // test_comboBox_size
            // 
            this.test_comboBox_size.FormattingEnabled = true;
            resources.ApplyResources(this.test_comboBox_size, "test_comboBox_size");
            this.test_comboBox_size.Name = "test_comboBox_size";
            this.test_comboBox_size.TabStop = false;
            // 
            // test_comboBox_num
            // 
            resources.ApplyResources(this.test_comboBox_num, "test_comboBox_num");
            this.test_comboBox_num.FormattingEnabled = true;
            this.test_comboBox_num.Name = "test_comboBox_num";
            this.test_comboBox_num.TabStop = false;
            // 
            // test_button_print
            // 
            resources.ApplyResources(this.test_button_print, "test_button_print");
            this.test_button_print.Name = "test_button_print";
            this.test_button_print.TabStop = false;
            this.test_button_print.UseVisualStyleBackColor = true;
            this.test_button_print.Click += new System.EventHandler(this.test_button_print_Click);
            // 
            // test_label_num
            // 
            resources.ApplyResources(this.test_label_num, "test_label_num");
            this.test_label_num.Name = "test_label_num";
            // 
            // test_label_size
            // 
            resources.ApplyResources(this.test_label_size, "test_label_size");
            this.test_label_size.Name = "test_label_size";
            // 
            // test_button_loadprinterlist
            // 
            resources.ApplyResources(this.test_button_loadprinterlist, "test_button_loadprinterlist");
            this.test_button_loadprinterlist.Name = "test_button_loadprinterlist";
            this.test_button_loadprinterlist.TabStop = false;
            this.test_button_loadprinterlist.UseVisualStyleBackColor = true;
            this.test_button_loadprinterlist.Click += new System.EventHandler(this.test_button_loadprinterlist_Click);
            // 
            // label_port
            // 
            resources.ApplyResources(this.label_port, "label_port");
            this.label_port.Name = "label_port";
            // 
            // textBox_port
            // 
            resources.ApplyResources(this.textBox_port, "textBox_port");
            this.textBox_port.Name = "textBox_port";
            // 
            // comboBox_printer
            // 
            this.comboBox_printer.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBox_printer.FormattingEnabled = true;
            resources.ApplyResources(this.comboBox_printer, "comboBox_printer");
            this.comboBox_printer.Name = "comboBox_printer";
            // 
            // textBox_ip
            // 
            resources.ApplyResources(this.textBox_ip, "textBox_ip");
            this.textBox_ip.Name = "textBox_ip";
            this.textBox_ip.ReadOnly = true;
            // 
            // label_ip
            // 
            resources.ApplyResources(this.label_ip, "label_ip");
            this.label_ip.Name = "label_ip";
            // 
            // groupBox_network
            // 
            this.groupBox_network.Controls.Add(this.label_ip);
            this.groupBox_network.Controls.Add(this.label_username);
            this.groupBox_network.Controls.Add(this.textBox_ip);
            this.groupBox_network.Controls.Add(this.label_password);
            this.groupBox_network.Controls.Add(this.textBox_username);
            this.groupBox_network.Controls.Add(this.textBox_password);
            this.groupBox_network.Controls.Add(this.label_port);
            this.groupBox_network.Controls.Add(this.textBox_port);
            resources.ApplyResources(this.groupBox_network, "groupBox_network");
            this.groupBox_network.Name = "groupBox_network";
            this.groupBox_network.TabStop = false;
            // 
            // groupBox_printer
            // 
            this.groupBox_printer.Controls.Add(this.label_printer);
            this.groupBox_printer.Controls.Add(this.comboBox_printer);
            resources.ApplyResources(this.groupBox_printer, "groupBox_printer");
            this.groupBox_printer.Name = "groupBox_printer";
            this.groupBox_printer.TabStop = false;
            // 
            // button_cancel
            // 
            resources.ApplyResources(this.button_cancel, "button_cancel");
            this.button_cancel.Name = "button_cancel";
            this.button_cancel.UseVisualStyleBackColor = true;
            this.button_cancel.Click += new System.EventHandler(this.button_cancel_Click);
            // 
            // notifyIcon1
            // 
            resources.ApplyResources(this.notifyIcon1, "notifyIcon1");
            this.notifyIcon1.MouseDoubleClick += new System.Windows.Forms.MouseEventHandler(this.notifyIcon1_MouseDoubleClick);
            // 
            // contextMenuStrip1
            // 
            this.contextMenuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.ToolStripMenuItem_Setup,
            this.toolStripSeparator1,
            this.ToolStripMenuItem_Exit});
            this.contextMenuStrip1.Name = "contextMenuStrip1";
            resources.ApplyResources(this.contextMenuStrip1, "contextMenuStrip1");
            this.contextMenuStrip1.Opening += new System.ComponentModel.CancelEventHandler(this.contextMenuStrip1_Opening);
            // 
            // ToolStripMenuItem_Setup
            // 
            this.ToolStripMenuItem_Setup.Margin = new System.Windows.Forms.Padding(0, 0, 0, 22);
            this.ToolStripMenuItem_Setup.Name = "ToolStripMenuItem_Setup";
            resources.ApplyResources(this.ToolStripMenuItem_Setup, "ToolStripMenuItem_Setup");
            this.ToolStripMenuItem_Setup.Click += new System.EventHandler(this.ToolStripMenuItem_Setup_Click);
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            resources.ApplyResources(this.toolStripSeparator1, "toolStripSeparator1");
            // 
            // ToolStripMenuItem_Exit
            // 
            this.ToolStripMenuItem_Exit.Name = "ToolStripMenuItem_Exit";
            resources.ApplyResources(this.ToolStripMenuItem_Exit, "ToolStripMenuItem_Exit");
            this.ToolStripMenuItem_Exit.Click += new System.EventHandler(this.ToolStripMenuItem_Exit_Click);
            // 
            // Form1
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.button_cancel);
            this.Controls.Add(this.groupBox_printer);
            this.Controls.Add(this.groupBox_network);
            this.Controls.Add(this.test_panel1);
            this.Controls.Add(this.button_savesetting);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "Form1";
            this.ShowInTaskbar = false;
            this.WindowState = System.Windows.Forms.FormWindowState.Minimized;
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.Form1_FormClosing);
            this.test_panel1.ResumeLayout(false);
            this.test_panel1.PerformLayout();
            this.test_groupBox_color.ResumeLayout(false);
            this.test_groupBox_color.PerformLayout();
            this.groupBox_network.ResumeLayout(false);
            this.groupBox_network.PerformLayout();
            this.groupBox_printer.ResumeLayout(false);
            this.groupBox_printer.PerformLayout();
            this.contextMenuStrip1.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        private System.Windows.Forms.Label label_printer;
        private System.Windows.Forms.Button button_savesetting;
        private System.Windows.Forms.Button button_runserver;
        private System.Windows.Forms.CheckBox checkBox_runsetting;
        private System.Windows.Forms.ComboBox comboBox_language;
        private System.Windows.Forms.Label label_username;
        private System.Windows.Forms.Label label_password;
        private System.Windows.Forms.TextBox textBox_username;
        private System.Windows.Forms.TextBox textBox_password;
        private System.Windows.Forms.Panel test_panel1;
        private System.Windows.Forms.ComboBox test_comboBox_size;
        private System.Windows.Forms.ComboBox test_comboBox_num;
        private System.Windows.Forms.Button test_button_print;
        private System.Windows.Forms.Label test_label_num;
        private System.Windows.Forms.Label test_label_size;
        private System.Windows.Forms.Button test_button_loadprinterlist;
        private System.Windows.Forms.Button test_button_choosesetting;
        private System.Windows.Forms.TextBox test_textBox_settingfile;
        private System.Windows.Forms.TextBox test_textBox_imagefile;
        private System.Windows.Forms.Label label_language;
        private System.Windows.Forms.Button test_button_chooseimage;
        private System.Windows.Forms.TextBox test_textBox_log;
        private System.Windows.Forms.GroupBox test_groupBox_color;
        private System.Windows.Forms.RadioButton test_radioButton_mono;
        private System.Windows.Forms.RadioButton test_radioButton_color;
        private System.Windows.Forms.Label label_port;
        private System.Windows.Forms.TextBox textBox_port;
        private System.Windows.Forms.Button button_loadsetting;
        private System.Windows.Forms.Label test_label_warn_setting;
        private System.Windows.Forms.TextBox textBox_savepath;
        private System.Windows.Forms.Label label_savepath;
        private System.Windows.Forms.Button test_button_clearlog;
        private System.Windows.Forms.Label test_label_warn_image;
        private System.Windows.Forms.ComboBox comboBox_printer;
        private System.Windows.Forms.TextBox textBox_ip;
        private System.Windows.Forms.Label label_ip;
        private System.Windows.Forms.GroupBox groupBox_network;
        private System.Windows.Forms.Button button_refer;
        private System.Windows.Forms.GroupBox groupBox_printer;
        private System.Windows.Forms.Button button_cancel;
        private System.Windows.Forms.CheckBox checkBox_del_printed_file;
        private System.Windows.Forms.Label test_label_warn_printer_settng;
        private System.Windows.Forms.NotifyIcon notifyIcon1;
        private System.Windows.Forms.ContextMenuStrip contextMenuStrip1;
        private System.Windows.Forms.ToolStripMenuItem ToolStripMenuItem_Setup;
        private System.Windows.Forms.ToolStripMenuItem ToolStripMenuItem_Exit;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
    }
}
