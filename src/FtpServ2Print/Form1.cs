/*
 * Runs a tray-resident settings window for a small FTP receiver and prints the JPEG images it
 * gets. The constructor fills the language, printer, paper-size and IP lists, loads settings from
 * a per-user registry key, and starts a TcpListener. Each accepted socket becomes an FTPSession
 * kept in FTPClients under _clientsLock, with at most _maxSessionNum at once. A timer drops idle
 * sessions. PrintRecievedImage is the entry point for printing from other threads: it moves onto
 * the UI thread, and PrintByFromsetting turns the file name into paper, copy and colour options
 * before pd.Print raises pd_PrintPage. Saving validates the input, restarts the listener on the
 * new port, and writes the registry only if that restart succeeds.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Net.Sockets;
using System.Net;
using System.Timers;
using System.Threading;
using System.Runtime.InteropServices;
using System.Xml;
using FTPses;
using System.Diagnostics;


namespace FtpServ2Print
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Null whenever the server is stopped, because FtpStop clears it. NewFTPClientArrived
        /// reads it to end and re-arm each accept.
        /// </summary>
        private TcpListener FTPListener;
        /// <summary>
        /// Replaced by a new list on every FtpStartByForm. It is read and changed only inside
        /// _clientsLock.
        /// </summary>
        private List<FTPSession> FTPClients;
        // NewFTPClientArrived, RemoveClient and Session_Elapsed run on pool and timer threads.
        private readonly object _clientsLock = new object();
        /// <summary>
        /// Once this many sessions are counted, further connections are still accepted but then
        /// disconnected at once.
        /// </summary>
        private int _maxSessionNum = 3;
        /// <summary>
        /// _maxInactiveTime is in seconds and is set to 30 on each start. _sessionNum goes up in
        /// NewFTPClientArrived and down in RemoveClient.
        /// </summary>
        private int _maxInactiveTime, _sessionNum;
        /// <summary>
        /// The interval equals _maxInactiveTime, so an idle session can outlive the limit by up to
        /// one tick. For example, with a last command at t=1 s, the tick at 30 s sees 29 s (kept)
        /// and the tick at 60 s sees 59 s (dropped).
        /// </summary>
        private System.Timers.Timer DisconectInactive;
        /// <summary>
        /// Copied from the text boxes when the listener starts. ftp_port keeps the raw text even
        /// when a non-numeric value makes the listener fall back to port 21.
        /// </summary>
        public string ftp_user, ftp_pass, ftp_port, ftp_path;
        /// <summary>
        /// Shared by PrintByFromsetting and pd_PrintPage. It must hold the image path before
        /// pd.Print is called.
        /// </summary>
        public string filepath_to_print;  
        /// <summary>
        /// Taken from the working directory when the form is constructed. It is only shown in the
        /// test panel.
        /// </summary>
        private string default_ini_path = Directory.GetCurrentDirectory() + "\\setting.ini";
        
        /*
         Message for wrong input  
        */
        private string warning_illegal_username = "<>\"&\', and double-byte characters are not supported";
        /// <summary>
        /// These warning texts start in English and are replaced by UpdateLanguageByNum when
        /// wording.xml holds matching entries.
        /// </summary>
        private string warning_illegal_password = "<>\"&\', and double-byte characters are not supported";
        private string warning_illegal_port =     "Enter within the range of 0 to 65535";
        /// <summary>
        /// FtpStartByForm shows this text for any failure to start the listener, not only for a
        /// port that is in use.
        /// </summary>
        private string warning_port_alreadyused = "Specified port is already used";

        // Message for Form's Title
        private string title_to_show = "Printer Server for Acme Board";

        // for printing
        private PrintDocument pd;
        /// <summary>
        /// Mirrors the run/stop toggle button. It is set in the constructor and in
        /// button_runserver_Click only, not by saving settings.
        /// </summary>
        private bool flg_ftp_running;
        /// <summary>
        /// Holds the result of the last print, which PrintRecievedImage returns after a
        /// cross-thread Invoke. A successful listener start also sets it to true.
        /// </summary>
        private bool result_print;

        /// <summary>
        /// The order of steps matters: the lists are filled before LoadSetting selects saved
        /// values, and the language is chosen before the listener start builds the window title.
        /// </summary>
        public Form1()
        {
            InitializeComponent();
            // Right-clicking the tray icon then shows the Setup and Exit menu.
            notifyIcon1.ContextMenuStrip = contextMenuStrip1;

            // Selecting an index here raises SelectedIndexChanged. That loads the wording,
            // including title_to_show, before FtpStartByForm below uses it.
            SetLanguagelist();

            // For Debug print image
            for (int n = 1; n <= 10; n++)
            {
                // The items are stored as ints 1 to 10, and index 0 selects 1.
                test_comboBox_num.Items.Add(n);
            }

            test_comboBox_num.SelectedIndex = 0;
            test_radioButton_mono.Select();

            // To set setting file path for console
            test_textBox_settingfile.Text = default_ini_path;

            // SetPrinterlist must run before SetSizelist, which reads the pd it creates. It must
            // also run before LoadSetting, whose FindStringExact needs the printer names already
            // in the list.
            SetPrinterlist();
            SetSizelist();
            SetIPtext();

            // LoadSetting always sets checkBox_runsetting to checked, so the start branch below is
            // the one taken after it.
            LoadSetting();

            if (checkBox_runsetting.Checked)
            {
                flg_ftp_running = true;
                // The button captions are fixed English strings and are not taken from
                // wording.xml.
                button_runserver.Text = "stop server";
                // start FTP
                FtpStartByForm();
            }
            else
            {
                flg_ftp_running = false;
                button_runserver.Text = "run server";
            }
            
            // for test log
            AddMessage("#debug RELEASE mode.\n");

            // The index follows the order in SetLanguagelist: 0 (Japanese) and 2 (Chinese) get 280
            // pixels, and the other languages get 300.
            int lang_index = comboBox_language.SelectedIndex;
            if (lang_index == 0 || lang_index == 2)
            {
                this.Height = 280;
            }
            else
            {
                this.Height = 300;
            }
            this.Width = 480;
            // Set after InitializeComponent, so it overrides the designer's border style and stops
            // the user from resizing the window.
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
        }
        /// <summary>
        /// Returns false only when TcpListener.Start throws. button_savesetting_Click relies on
        /// this to decide whether to save.
        /// </summary>
        public bool FtpStartByForm()
        {
            
            // Attatch for timer
            _sessionNum = 0;
            bool result = true;
            // Each start begins with an empty session list and a zero counter.
            FTPClients = new List<FTPSession>();
            _maxInactiveTime = 30;
            // 30 seconds × 1000 gives a 30000 ms interval. Elapsed fires on a thread-pool thread,
            // hence the lock in Session_Elapsed.
            DisconectInactive = new System.Timers.Timer(_maxInactiveTime * 1000);
            DisconectInactive.Elapsed += new ElapsedEventHandler(Session_Elapsed);
               

            // read inputs part
            ftp_user = textBox_username.Text;
            ftp_pass = textBox_password.Text;
            ftp_port = textBox_port.Text;
            ftp_path = textBox_savepath.Text;

            // To Stop FTP if it has been already started.
            FtpStop();

            // Port no
            int int_port = 21;
            // TryParse writes 0 when it fails, so the fallback to 21 has to be set again here. For
            // example, "abc" gives 21.
            if( ! Int32.TryParse( ftp_port, out int_port) )
            {
                int_port = 21;
            }

            // TCP listener
            FTPListener = new TcpListener(IPAddress.Any, int_port);
            string s = title_to_show;
            try
            {
                // Allows a backlog of 20 pending connections. Start throws if the port cannot be
                // bound, and the catch below handles that.
                FTPListener.Start(20);
                // Only one accept is outstanding at a time. Each completed accept re-arms the next
                // one in NewFTPClientArrived.
                FTPListener.BeginAcceptSocket(NewFTPClientArrived, null);
                // The inactivity timer starts only after the listener has started successfully.
                DisconectInactive.Start();
                s += " - [Running]";
                AddMessage("#debug FTPListener Start Successfully\n");
                result_print = true;
            }
            catch
            {
                s += " - [Stopped]";
                AddMessage("#debug FTPListener Start Failed\n");
                MessageBox.Show(warning_port_alreadyused,"",MessageBoxButtons.OK,MessageBoxIcon.Error);
                result = false;
            }
            // The window title shows the localised title with a running or stopped suffix.
            this.Text = s;
            
            
            return result;
        }

        /// <summary>
        /// Can be called repeatedly: once FTPListener is null, later calls do nothing. Stopping the
        /// listener completes the pending accept, whose EndAcceptSocket then throws inside
        /// NewFTPClientArrived's catch.
        /// </summary>
        public void FtpStop()
        {
            // for using for re-runing
            if ( FTPListener != null )
            {
                FTPListener.Stop();
                DisconectInactive.Stop();
                FTPListener = null;
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread for each completed accept. Under the cap the socket is
        /// wrapped in a tracked FTPSession rooted at "/". At the cap, for example a fourth client
        /// while _sessionNum is 3, the session is built and disconnected straight away. In both
        /// branches the next accept is armed only after EndAcceptSocket succeeds, so a throw there
        /// stops further accepting.
        /// </summary>
        private void NewFTPClientArrived(IAsyncResult arg)
        {
            lock (_clientsLock)
            {
                if (_sessionNum < _maxSessionNum)
                {
                    try
                    {
                        FTPClients.Add(new FTPSession(FTPListener.EndAcceptSocket(arg), this, "/"));
                        FTPListener.BeginAcceptSocket(NewFTPClientArrived, null);
                        // The counter is raised only after the add and the re-arm have both
                        // succeeded.
                        _sessionNum++;
                    }
                    catch { /* EndAccept will throw an error when socket get closed */ };
                }
                else
                {
                    try
                    {
                        FTPSession s = new FTPSession(FTPListener.EndAcceptSocket(arg), this, "/");
                        FTPListener.BeginAcceptSocket(NewFTPClientArrived, null);
                        // The listener is re-armed before this disconnect, so rejecting one client
                        // does not stop new arrivals.
                        s.Disconnect();
                    }
                    catch { /* EndAccept will throw an error when socket get closed */ };
                }
            }
        }

        /// <summary>
        /// The counter drops only when the session was actually in the list, so a second removal of
        /// the same session changes nothing.
        /// </summary>
        internal void RemoveClient(FTPSession s)
        {
            lock (_clientsLock)
            {
                bool r = FTPClients.Remove(s);
                AddMessage("#debug FTPClient REMOVE"+ r + "\n");
                if (r == true)
                {
                    _sessionNum = _sessionNum - 1;
                }
                AddMessage("#debug FTPClient _sessionNum:" + _sessionNum + "\n");
            }
        }

        /// <summary>
        /// Runs on the timer's thread. Idle sessions are collected first and removed afterwards,
        /// because removing from FTPClients while enumerating it would throw.
        /// </summary>
        private void Session_Elapsed(object sender, ElapsedEventArgs e)
        {
            lock (_clientsLock)
            {
                List<FTPSession> tmp = new List<FTPSession>();            
                // get the sessions that have been inactive since _maxInactiveTime
                foreach (FTPSession s in FTPClients)
                {
                    // A session counts as idle once more than _maxInactiveTime seconds have passed
                    // since its last command.
                    TimeSpan ts = DateTime.Now - s.LastCommandTime;
                    if (ts.TotalSeconds > _maxInactiveTime)
                        tmp.Add(s);
                }
                // disconnect all inactive sessions and remove them from list
                foreach (FTPSession s in tmp)
                {
                    s.Disconnect();
                    FTPClients.Remove(s);
                }
            }
        }

        /*
         load setting
         */
        private void LoadSetting()
        {


            /*
             Is Printer Server running? 
             */
            checkBox_runsetting.Checked = true;


            /*
             Create forder in ProgramData if it does not exist.  
             */
            string default_fullpath = Environment.ExpandEnvironmentVariables("%programdata%") + "\\Printer Server for PLUS Copyboard";
            // The data folder under ProgramData is the default save path. A failure to create it
            // is ignored, so the path shown may not exist.
            if ( ! Directory.Exists(default_fullpath))
            {
                try
                {
                    Directory.CreateDirectory(default_fullpath);
                }
                catch { /* No Action */ }            
            }


            /*
             load config from registory for restore after restart Copyboard PC
             */
            RegistryKey subkey_ftpsetting = Registry.CurrentUser.OpenSubKey("Software\\PLUS\\printer_server_for_plus_copyboard", false);


            // When not exist registory
            if (subkey_ftpsetting == null)

            {
                // With no stored settings, fixed defaults fill the boxes and the system default
                // printer is chosen.
                textBox_username.Text = "admin";
                textBox_password.Text = "pass";
                textBox_port.Text = "21";
                textBox_savepath.Text = default_fullpath;            
                SetPrinterIndexByStr("");

                return;
            }

            // Set Port
            string stringValue = (string)subkey_ftpsetting.GetValue("port", "21");
            // A stored value that is not numeric reads back as 21.
            int portnum = 21;
            if (Int32.TryParse(stringValue, out portnum) == false)
            {
                portnum = 21;
            }
            // The parsed number is written back, so text such as "0021" is shown as "21".
            textBox_port.Text = portnum.ToString();

            // Set Username
            stringValue = (string)subkey_ftpsetting.GetValue("username", "admin");
            textBox_username.Text = stringValue;

            // Set Password
            stringValue = (string)subkey_ftpsetting.GetValue("password", "pass");
            textBox_password.Text = stringValue;

            // Set Save path
            stringValue = (string)subkey_ftpsetting.GetValue("savepath", default_fullpath);
            // A stored save path is used as it is, even if the folder no longer exists.
            textBox_savepath.Text = stringValue;

            // Set Printer
            stringValue = (string)subkey_ftpsetting.GetValue("printername", "" );
            // An empty stored name (SaveSetting writes one when nothing was selected) falls
            // through to the system default printer.
            SetPrinterIndexByStr(stringValue);

            // The key is closed only on this path. The early return above is taken when the key
            // was never opened.
            subkey_ftpsetting.Close();


        }

        /// <summary>
        /// An unknown name makes FindStringExact return -1, and assigning -1 clears the selection
        /// instead of throwing.
        /// </summary>
        private void SetPrinterIndexByStr(string stringValue)
        {
            int printer_index = -1;


            if (stringValue.Length > 0)
            {
                printer_index = comboBox_printer.FindStringExact(stringValue);
                comboBox_printer.SelectedIndex = printer_index;
            }
            else
            {
                // A new PrintDocument starts with the system default printer, whose name is looked
                // up in the list.
                PrintDocument lcl_pd = new PrintDocument();
                // regular printer
                string regular_dev = lcl_pd.PrinterSettings.PrinterName;
                if (regular_dev.Length > 0)
                {
                    printer_index = comboBox_printer.FindStringExact(regular_dev);
                    comboBox_printer.SelectedIndex = printer_index;
                }
            }
        }

        /*
         checking input string 
         */
        private bool CheckStrContainForbiddenChar(string str2check)
        {

            // Returns true at the first of seven characters found: < > \ " & ' and the comma. For
            // example, "a,b" passes the first six checks and is caught by the comma.
            if (str2check.Contains("<"))
            {
                return true;
            }

            if (str2check.Contains(">"))
            {
                return true;
            }

            if (str2check.Contains("\\"))
            {
                return true;
            }

            if (str2check.Contains("\""))
            {
                return true;
            }

            if (str2check.Contains("&"))
            {
                return true;
            }

            if (str2check.Contains("'"))
            {
                return true;
            }

            if (str2check.Contains(","))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns -1 when the key is missing or the stored port is not an integer. CheckPortUsed
        /// treats -1 as "nothing saved".
        /// </summary>
        public int GetPortSetting()
        {
            /*
             get FTP port setting 
             */
            RegistryKey subkey_ftpsetting = Registry.CurrentUser.OpenSubKey("Software\\PLUS\\printer_server_for_plus_copyboard", false);

            if (subkey_ftpsetting == null)
            {
                return -1;
            }

            // Get Port
            string stringValue = (string)subkey_ftpsetting.GetValue("port", "-1");
            int portnum = -1;
            if (Int32.TryParse(stringValue, out portnum) == false)
            {
                portnum = -1;
            }
            return portnum;
        }

        /// <summary>
        /// Returns false without probing when nothing is saved, or when the port equals the saved
        /// one, because the running listener was started on the saved port and would block its own
        /// probe. Otherwise it tries to bind the port: for example, with 21 saved and 2121 entered,
        /// a Start that throws on 2121 means the port is taken.
        /// </summary>
        public bool CheckPortUsed(int _port)
        {
            TcpListener l;
            bool result = false;
            int past_port = GetPortSetting();
            if (past_port == -1)
            {
                return false;
            }

            if (past_port == _port)
            {
                result = false;
                return result;
            }
            l = new TcpListener(IPAddress.Any, _port);
            try
            {
                // If binding succeeds, the probe listener is stopped at once and the port counts
                // as free.
                l.Start(20);
                l.BeginAcceptSocket(NewFTPClientArrived, null);
                l.Stop();
                l = null;
                result = false;
            }
            catch
            {
                result = true;
            }
            return result;

        }

        /// <summary>
        /// Checks port syntax and range, port availability, then username and password, in that
        /// order. It stops at the first failure, shows a message, and colours only that box red.
        /// </summary>
        private bool CheckSetting()
        {

            // A string passes only if its Shift_JIS byte count equals its character count, meaning
            // every character takes one byte. For example, "abc" is 3 bytes for 3 characters,
            // while a double-byte character adds an extra byte and fails.
            Encoding enc = Encoding.GetEncoding("Shift_JIS");
            // The save-path box serves as the normal background colour, clearing red marks left
            // from an earlier check.
            textBox_port.BackColor = textBox_savepath.BackColor;
            textBox_username.BackColor = textBox_savepath.BackColor;
            textBox_password.BackColor = textBox_savepath.BackColor;

            /*
             To check Port No.
             */
            int out_int = -1;
            // Non-numeric text, or numbers such as -1 or 70000, fail here. The text box itself is
            // left unchanged.
            if (Int32.TryParse(textBox_port.Text, out out_int) == false
                || out_int < 0 || out_int > 65535)
            {
                ftp_port = "21";
                MessageBox.Show(warning_illegal_port, "", MessageBoxButtons.OK, MessageBoxIcon.Error);
                textBox_port.BackColor = Color.Red;
                AddMessage("#debug port include non-int character\n");
                return false;
            }

            // Runs only after the range check, so the probe always gets a valid port number.
            if (CheckPortUsed(out_int))
            {
                MessageBox.Show(warning_port_alreadyused, "", MessageBoxButtons.OK, MessageBoxIcon.Error);
                textBox_port.BackColor = Color.Red;
                AddMessage("#debug port already used\n");
                return false;
            }

            /*
             To check Username 
             */
            out_int = enc.GetByteCount(textBox_username.Text);
            // The byte-count test rejects double-byte input, and the helper rejects the forbidden
            // characters.
            if (out_int != textBox_username.Text.Length || CheckStrContainForbiddenChar(textBox_username.Text))
            {
                MessageBox.Show(warning_illegal_username, "", MessageBoxButtons.OK, MessageBoxIcon.Error);
                textBox_username.BackColor = Color.Red;
                AddMessage("#debug username include forbbiden character\n");
                return false;
            }

            /*
             To check Password 
             */
            out_int = enc.GetByteCount(textBox_password.Text);
            if (out_int != textBox_password.Text.Length || CheckStrContainForbiddenChar(textBox_password.Text))
            {
                MessageBox.Show(warning_illegal_password, "", MessageBoxButtons.OK, MessageBoxIcon.Error);
                textBox_password.BackColor = Color.Red;
                AddMessage("#debug password include forbbiden character\n");
                return false;
            }


            return true;
        }

        /*
         save setting 
         */
        private void SaveSetting()
        {
            // All values are written as strings, matching the string casts in LoadSetting.
            // Registry.SetValue creates the key if it is missing.
            Registry.SetValue(@"HKEY_CURRENT_USER\Software\PLUS\printer_server_for_plus_copyboard", "port", textBox_port.Text);
            Registry.SetValue(@"HKEY_CURRENT_USER\Software\PLUS\printer_server_for_plus_copyboard", "username", textBox_username.Text);
            Registry.SetValue(@"HKEY_CURRENT_USER\Software\PLUS\printer_server_for_plus_copyboard", "password", textBox_password.Text);
            Registry.SetValue(@"HKEY_CURRENT_USER\Software\PLUS\printer_server_for_plus_copyboard", "savepath", textBox_savepath.Text);

            // With no printer selected, an empty name is stored, which makes the next load pick
            // the system default printer.
            if (comboBox_printer.SelectedIndex != -1)
            {
                Registry.SetValue(@"HKEY_CURRENT_USER\Software\PLUS\printer_server_for_plus_copyboard", "printername", comboBox_printer.SelectedItem.ToString());
            }
            else 
            {
                Registry.SetValue(@"HKEY_CURRENT_USER\Software\PLUS\printer_server_for_plus_copyboard", "printername", "");
            }
        }



        /// <summary>
        /// The item order fixes the indexes used as empid in wording.xml and by the height rule in
        /// the constructor. SelectedIndex changes from -1 here, which triggers the wording load.
        /// </summary>
        private void SetLanguagelist()
        {
            comboBox_language.Items.Add("Japanese");
            comboBox_language.Items.Add("English");
            comboBox_language.Items.Add("Chinese");
            comboBox_language.Items.Add("Deutsch");

            // The language ID is formatted as at least four hex digits, and the last four are
            // kept. For example, 1041 becomes "0411", which the switch maps to Japanese.
            uint lang_id = GetUserDefaultLangID();
            string lang_str = lang_id.ToString("x4");
            lang_str = lang_str.Substring(lang_str.Length - 4);
            AddMessage("#debug lang id:" + lang_str + "\n");

            // Any ID not listed below falls back to English at index 1.
            switch (lang_str)
            {
                case "0411":
                    AddMessage("#debug lang: Japanese\n");
                    comboBox_language.SelectedIndex = 0;
                    break;
                case "0c04":
                case "1404":
                case "0804":
                case "1004":
                case "0404":
                    AddMessage("#debug lang: Chinese\n");
                    comboBox_language.SelectedIndex = 2;
                    break;
                case "0c07":
                case "0407":
                case "1407":
                case "1007":
                case "0807":
                    AddMessage("#debug lang: German\n");
                    comboBox_language.SelectedIndex = 3;
                    break;
                default:
                    comboBox_language.SelectedIndex = 1;
                    AddMessage("#debug lang: English\n");
                    break;
            }

        }


        /// <summary>
        /// A Win32 call, so this form depends on kernel32 being present.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "GetUserDefaultLangID")]
        private static extern uint GetUserDefaultLangID();

        /// <summary>
        /// Reads wording.xml from the startup folder element by element. A WORDING element whose
        /// numeric empid equals index turns readflag on, and the next WORDING with a parseable
        /// empid turns it off. So only the elements between them are applied. If the file is
        /// missing, the current texts stay. A new title appears only when FtpStartByForm next sets
        /// this.Text.
        /// </summary>
        private void UpdateLanguageByNum(int index)
        {
            bool readflag = false;
            int read_index;
            String globalDir = Application.StartupPath;
            if ( ! File.Exists(globalDir + "/wording.xml"))
            {
                return;
            }
            XmlTextReader reader = new XmlTextReader(globalDir + "/wording.xml");
            // With no resolver, external references in the file are not fetched.
            reader.XmlResolver = null;
            while ( reader.Read() )
            { 
                if (reader.NodeType == XmlNodeType.Element)
                {
                    if (reader.LocalName == "WORDING" &&
                        Int32.TryParse(reader.GetAttribute("empid"), out read_index))
                    {
                        if (read_index == index)
                        {
                            readflag = true;
                        }
                        else
                        {
                            readflag = false;
                        }
                    }
                    // Elements outside the matching WORDING block are skipped, as are all elements
                    // before the first WORDING.
                    if (readflag == false )
                    {
                        continue;
                    }

                    AddMessage("#debug reader.LocalName:" + reader.LocalName + "\n");

                    // For each known element, Read moves to its child node, and Value is that
                    // node's text.
                    switch (reader.LocalName)
                    {
                        case "WORDING":
                            break;
                        case "Title":
                            reader.Read();
                            AddMessage("#debug reader.Value:" + reader.Value + "\n");
                            title_to_show = reader.Value;
                            break;
                        case "NetworkSetting":
                            reader.Read();
                            AddMessage("#debug reader.Value:" + reader.Value + "\n");
                            groupBox_network.Text = reader.Value;
                            break;
                        case "IPAddress":
                            reader.Read();
                            AddMessage("#debug reader.Value:" + reader.Value + "\n");
                            label_ip.Text = reader.Value;
                            break;
                        case "Port":
                            reader.Read();
                            AddMessage("#debug reader.Value:" + reader.Value + "\n");
                            label_port.Text = reader.Value;
                            break;
                        case "UserName":
                            reader.Read();
                            AddMessage("#debug reader.Value:" + reader.Value + "\n");
                            label_username.Text = reader.Value;
                            break;
                        case "Password":
                            reader.Read();
                            AddMessage("#debug reader.Value:" + reader.Value + "\n");
                            label_password.Text = reader.Value;
                            break;
                        case "PrinterSetting":
                            reader.Read();
                            AddMessage("#debug reader.Value:" + reader.Value + "\n");
                            groupBox_printer.Text = reader.Value;
                            break;
                        case "Printer":
                            reader.Read();
                            AddMessage("#debug reader.Value:" + reader.Value + "\n");
                            label_printer.Text = reader.Value;
                            break;
                        case "Setup":
                            reader.Read();
                            AddMessage("#debug reader.Value:" + reader.Value + "\n");
                            // One wording entry labels both the Setup button and the tray menu
                            // item.
                            button_savesetting.Text = reader.Value;
                            ToolStripMenuItem_Setup.Text = reader.Value;
                            break;
                        case "Cancel":
                            reader.Read();
                            AddMessage("#debug reader.Value:" + reader.Value + "\n");
                            button_cancel.Text = reader.Value;
                            break;
                        case "Exit":
                            reader.Read();
                            AddMessage("#debug reader.Value:" + reader.Value + "\n");
                            ToolStripMenuItem_Exit.Text = reader.Value;
                            break;
                        case "IllegalPass":
                            reader.Read();
                            AddMessage("#debug reader.Value:" + reader.Value + "\n");
                            warning_illegal_password = reader.Value;
                            break;
                        case "IllegalUser":
                            reader.Read();
                            AddMessage("#debug reader.Value:" + reader.Value + "\n");
                            warning_illegal_username = reader.Value;
                            break;
                        case "IllegalPort":
                            reader.Read();
                            AddMessage("#debug reader.Value:" + reader.Value + "\n");
                            warning_illegal_port = reader.Value;
                            break;
                        case "PortUsed":
                            reader.Read();
                            AddMessage("#debug reader.Value:" + reader.Value + "\n");
                            warning_port_alreadyused = reader.Value;
                            break;
                        // Unknown element names inside the chosen block are only logged.
                        default:
                            AddMessage("#debug reader.LocalName:" + reader.LocalName + " reader.Name:" + reader.Name + "\n");
                            AddMessage("#debug Unknown Localname!!\n");
                            break;
                    }
                }
            }
            reader.Close();
        }



        /// <summary>
        /// Clearing the items also drops the current printer selection. A new pd is created with
        /// the default printer, whose paper list SetSizelist uses.
        /// </summary>
        private void SetPrinterlist()
        {
            comboBox_printer.Items.Clear();
            foreach (String prt in PrinterSettings.InstalledPrinters)
            {
                comboBox_printer.Items.Add(prt);
            }

            // To get printer name and paper size as of initial condition.
            pd = new PrintDocument();

            // REGULAR PRINTER
            string header = "#debug regular printer:\"" + pd.PrinterSettings.PrinterName + "\".\n";
            // Appends directly instead of through AddMessage, because it runs on the UI thread.
            test_textBox_log.AppendText(header);
        }
        /// <summary>
        /// The items are PaperSize objects shown by their PaperName. They come from the default
        /// printer, not from the selected one.
        /// </summary>
        private void SetSizelist()
        {
            /*
            List from Paper Name in Default Printer Properties
            */
            test_comboBox_size.Items.Clear();
            test_comboBox_size.DisplayMember = "PaperName";
            foreach (PaperSize size in pd.PrinterSettings.PaperSizes)
            {
                test_comboBox_size.Items.Add(size);     
            }
        }
        /// <summary>
        /// Lists only IPv4 addresses, joined by ", ", while every address is logged. The box stays
        /// empty if the host has no IPv4 address.
        /// </summary>
        private void SetIPtext()
        {
            string myHostName = System.Net.Dns.GetHostName();
            int IP_num = 0;
            textBox_ip.Text = "";
            System.Net.IPAddress[] addressList = System.Net.Dns.GetHostAddresses(myHostName);
            foreach (System.Net.IPAddress currentIPAddress in addressList)
            {
                AddMessage("#debug hostname:" + myHostName + "\n");
                AddMessage("#debug IP:" + currentIPAddress.ToString() + "\n");
                if (currentIPAddress.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                {
                    if (IP_num > 0)
                    {
                        textBox_ip.AppendText(", ");
                    }
                    textBox_ip.AppendText(currentIPAddress.ToString());
                    IP_num++;
                }
            }

        }


        /*
         call printing from other thread
         */
        private delegate bool SetPrintPathCallback(string full_file_path);
        /// <summary>
        /// Invoke runs this same method synchronously on the UI thread and ignores its return
        /// value. The result comes back through result_print, which is read after Invoke returns.
        /// </summary>
        public bool PrintRecievedImage(string full_file_path)
        {
            // InvokeRequired required compares the thread ID of the
            // calling thread to the thread ID of the creating thread. 
            // If these threads are different, it returns true. 
            if (this.test_textBox_log.InvokeRequired)
            {
                SetPrintPathCallback d = new SetPrintPathCallback(PrintRecievedImage);
                this.Invoke(d, new object[] { full_file_path });
            }
            else
            {
                filepath_to_print = full_file_path;
                result_print = PrintByFromsetting();
            }
            return result_print;
        }

        /*
         setting from setting form
         */
        private bool PrintByFromsetting()
        {
            // An empty or missing path returns false before any printer work starts.
            if (filepath_to_print.Equals(""))
            {
                return false;
            }
            if ( ! File.Exists(filepath_to_print) )
            {
                return false;
            }

            // A new PrintDocument per job keeps options from earlier jobs from carrying over.
            // StandardPrintController prints without showing a progress dialog.
            pd = new PrintDocument();
            PrintController lcl_printctrl = new StandardPrintController();
            pd.PrintController = lcl_printctrl;

            // this method is cauled when start printing.
            pd.PrintPage += new PrintPageEventHandler(pd_PrintPage);

            // With no printer selected, the job goes to the system default printer.
            if (comboBox_printer.SelectedIndex != -1)
            {
                pd.PrinterSettings.PrinterName = comboBox_printer.SelectedItem.ToString();
            }

            // ファイルパス分割
            int n = 0;
            // With no backslash, n is -1 and the whole string is used as the file name.
            n = filepath_to_print.LastIndexOf('\\');
            string filepath_output = filepath_to_print.Substring(n + 1);
            // For example, "a_b_A4_2_C.jpg" splits into five parts: [2] "A4" is the paper, [3] "2"
            // the copies, and [4] "C.jpg" the colour flag plus extension. Parts 0 and 1 are not
            // read.
            string[] file_params = filepath_output.Split('_');


            // for test log
            foreach (string file_param in file_params)
            {
                AddMessage("#debug filepath_to_print array:" + file_param + "\n");
            }

            // Only a five-part name carries print options. Any other count takes the landscape
            // branch with the printer's defaults.
            if (file_params.Length == 5)
            {
                int lcl_jpgpos = 0;
                // Only the four characters from the last dot are compared, and they must be
                // lowercase ".jpg". For example, "C.jpg" passes, and ".jpeg" fails because it
                // yields ".jpe".
                lcl_jpgpos = file_params[4].LastIndexOf('.');
                if (lcl_jpgpos < 0)
                {
                    // 拡張子が 「.xxx」 の4文字になっていない
                    return false;
                }
                if (file_params[4].Length < (lcl_jpgpos + 4))
                {
                    // 拡張子が 「.jpg」 の4文字になっていない
                    return false;
                }
                if (file_params[4].Substring(lcl_jpgpos, 4).CompareTo(".jpg") != 0)
                {
                    // 拡張子が .jpg ではない
                    return false;
                }

                // プリンター用紙設定
                if (file_params[2].CompareTo("A4") == 0)
                {
                    // The first paper in the printer's own list whose kind name starts with "A4"
                    // is used. Codes other than A4 and LT keep the printer's default paper.
                    foreach (PaperSize r in pd.PrinterSettings.PaperSizes)
                    {

                        if (r.Kind.ToString().StartsWith("A4"))
                        {
                            pd.DefaultPageSettings.PaperSize = r;     //用紙設定
                            break;
                        }
                    }
                }
                else if (file_params[2].CompareTo("LT") == 0)
                {
                    foreach (PaperSize r in pd.PrinterSettings.PaperSizes)
                    {
                        if (r.Kind.ToString().StartsWith("Letter"))
                        {
                            pd.DefaultPageSettings.PaperSize = r;     //用紙設定
                            break;
                        }
                    }
                }

                // 印刷枚数 2: プリンタ印刷部数
                int printnum = 1;
                // A copies part that is not numeric leaves the printer's default copy count.
                if (Int32.TryParse(file_params[3], out printnum))
                {
                    pd.PrinterSettings.Copies = (short)printnum;
                }
                // カラー／モノクロ設定
                if (file_params[4].Substring(0, 1).CompareTo("C") == 0)
                {
                    // The first letter of the last part sets the colour: C for colour, M for mono,
                    // and any other letter keeps the printer default.
                    pd.DefaultPageSettings.Color = true;
                }
                else if (file_params[4].Substring(0, 1).CompareTo("M") == 0)
                {
                    pd.DefaultPageSettings.Color = false;
                }

                // 紙画面の設定：確実に縦状態に設定しておく
                pd.DefaultPageSettings.Landscape = false;
            }
            else
            {
                // Used for names with any part count other than five, including names with no
                // underscore. Only the extension of the last part is checked.
                int lcl_jpgpos = 0;
                lcl_jpgpos = file_params[file_params.Length-1].LastIndexOf('.');
                if (lcl_jpgpos < 0)
                {
                    // 拡張子が 「.xxx」 の4文字になっていない
                    return false;
                }
                if (file_params[file_params.Length - 1].Length < (lcl_jpgpos + 4))
                {
                    // 拡張子が 「.jpg」 の4文字になっていない
                    return false;
                }
                if (file_params[file_params.Length - 1].Substring(lcl_jpgpos, 4).CompareTo(".jpg") != 0)
                {
                    // 拡張子が .jpg ではない
                    return false;
                }

                // 紙画面の設定:sample2,3用(縦を横として印刷))
                pd.DefaultPageSettings.Landscape = true;
            }
            //余白の取得
            RectangleF margins = pd.DefaultPageSettings.PrintableArea;
            // Mono reports no printable area; its Bounds already leave out the page margins.
            if (margins.IsEmpty)
            {
                margins = pd.DefaultPageSettings.Bounds;
            }

            // 余白情報をログに吐く
            AddMessage("PrintableArea(TOP,LEFT)    :(" + margins.Top + "," + margins.Left + ")\n");
            AddMessage("PrintableArea(TOP,RIGHT)   :(" + margins.Top + "," + margins.Right + ")\n");
            AddMessage("PrintableArea(BOTTOM,LEFT) :(" + margins.Bottom + "," + margins.Left + ")\n");
            AddMessage("PrintableArea(BOTTOM,RIGHT):(" + margins.Bottom + "," + margins.Right + ")\n");
            AddMessage("PrintableArea(Height):" + margins.Height + "\n");
            AddMessage("PrintableArea(Width) :" + margins.Width + "\n");
            // Bounds and PrintableArea are in hundredths of an inch. In portrait, the right margin
            // pairs the page height with the printable height. For example, Bounds 827×1169 with
            // printable area 800×1140 gives right 29 and bottom 27.
            RectangleF rt = pd.DefaultPageSettings.Bounds;
            AddMessage("Bounds1(Height):" + rt.Height + "\n");
            AddMessage("Bounds1(Width) :" + rt.Width + "\n");

            // These starting values are always overwritten by the branch below. A result of zero
            // or less is reset to 40 afterwards.
            int marginright = 40;
            int marginbottom = 40;

            if (pd.DefaultPageSettings.Landscape == true)
            {
                // In landscape, the axes pair the other way round: page width against printable
                // height, and page height against printable width.
                marginright = (int)(rt.Width - margins.Height);
                marginbottom = (int)(rt.Height - margins.Width);
            }
            else
            {
                marginright = (int)(rt.Height - margins.Height);
                marginbottom = (int)(rt.Width - margins.Width);

            }

            AddMessage("RightMargin:" + marginright + "\n");
            AddMessage("BottomMargin :" + marginbottom + "\n");

            // プリンターによっては、右にマージンを付けないと余白ゼロ設定状態になってしまい、
            // 用紙枚数が多くなる。特に、MFPプリンターはこの現象多発。
            // 対応として、マージンが0以下の場合、とりあえず40pxを強制適用としておく。
            if (marginright <= 0)
            {
                marginright = 40;
            }
            if (marginbottom <= 0)
            {
                marginbottom = 40;
            }
            // The left and top margins are zero. Only the right and bottom margins computed above
            // are applied.
            Margins lcl_margins = new Margins(0, marginright, 0, marginbottom);
            pd.DefaultPageSettings.Margins = lcl_margins;
            // Print runs pd_PrintPage before it returns, and that handler may delete the file.
            // After this point only the path string is used.
            pd.Print();


            AddMessage("#debug printing image.\n");
            AddMessage("#debug filepath_to_print:\n (" + filepath_to_print + ")\n");

            return true;
        }

        /*  印刷処理 */
        private void pd_PrintPage(object sender, PrintPageEventArgs ev)
        {
            // ファイルのフルパスを指定
            Image img = System.Drawing.Image.FromFile(filepath_to_print);
            // Each job draws one image scaled into MarginBounds and reports no further pages.
            AddMessage("#debug load image file:\n (" + filepath_to_print + ")\n");

            // 画像を印刷
            ev.Graphics.DrawImage(img, ev.MarginBounds);

            // 戻り値の値（true:1ページ続く、false:印刷終了）
            ev.HasMorePages = false;
            // 解放
            img.Dispose();
            // Image.FromFile keeps the file locked until Dispose, so the delete has to come after
            // img.Dispose.
            if (checkBox_del_printed_file.Checked && File.Exists(filepath_to_print) )
            {
                // 画像ファイルのフルネームを指定
                AddMessage("#debug deleting image file:\n (" + filepath_to_print + ")\n");
                File.Delete(filepath_to_print);
            }
        }

        private delegate void SetTextCallback(string text);
        /*
         To add messages for debug
         */
        public void AddMessage(string text)
        {
            // InvokeRequired required compares the thread ID of the
            // calling thread to the thread ID of the creating thread. 
            // If these threads are different, it returns true. 
            if (this.test_textBox_log.InvokeRequired)
            {
                // Invoke blocks the calling thread until the UI thread has appended the text.
                SetTextCallback d = new SetTextCallback(AddMessage);
                this.Invoke(d, new object[] { text });
            }
            else
            {
                test_textBox_log.AppendText(text);
            }
        }

        /*
         handlers 
         */
        private void test_button_chooseimage_Click(object sender, EventArgs e)
        {
            OpenFileDialog ofd = new OpenFileDialog();
            ofd.FileName = "default.jpg"; //initial file name selected

            // If the box holds a folder path, GetDirectoryName gives that folder's parent as the
            // starting folder.
            if (Directory.Exists(test_textBox_imagefile.Text))
            {
                ofd.InitialDirectory = Path.GetDirectoryName(test_textBox_imagefile.Text);
            }
            else
            {
                ofd.InitialDirectory = Directory.GetCurrentDirectory();
            }
            ofd.Title = "Select file to open";
            ofd.CheckFileExists = true;
            ofd.CheckPathExists = true;

            // ダイアログを表示する
            if (ofd.ShowDialog() == DialogResult.OK)
            {
                test_textBox_imagefile.Text = ofd.FileName;
                
            }

        }
        private void test_button_choosesetting_Click(object sender, EventArgs e)
        {

            OpenFileDialog ofd = new OpenFileDialog();
            ofd.FileName = "default.jpg"; //initial file name selected

            if (Directory.Exists(test_textBox_settingfile.Text))
            {
                ofd.InitialDirectory = Path.GetDirectoryName(test_textBox_settingfile.Text);
            }
            else 
            {
                ofd.InitialDirectory = Directory.GetCurrentDirectory();
            }
            ofd.Title = "Select file to open";
            ofd.CheckFileExists = true;
            ofd.CheckPathExists = true;

            // ダイアログを表示する
            if (ofd.ShowDialog() == DialogResult.OK)
            {
                test_textBox_settingfile.Text = ofd.FileName;
            }
        }

        private void test_button_print_Click(object sender, EventArgs e)
        {
            // Test prints use the same path and handler as received files, so the delete checkbox
            // also applies to them.
            filepath_to_print = test_textBox_imagefile.Text;
            PrintByFromsetting();
        }

        private void test_button_loadprinterlist_Click(object sender, EventArgs e)
        {
            SetPrinterlist();
        }
        private void test_button_clearlog_Click(object sender, EventArgs e)
        {
            this.test_textBox_log.Text = "";
        }

        private void comboBox_language_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Also runs during construction, when SetLanguagelist first sets the index.
            UpdateLanguageByNum(comboBox_language.SelectedIndex);
        }

        private void button_runserver_Click(object sender, EventArgs e)
        {
            // The flag and the caption flip before the start is attempted.
            if (flg_ftp_running == false)
            {
                flg_ftp_running = true;
                button_runserver.Text = "stop server";
                // start FTP
                FtpStartByForm();
            }
            else
            {
                flg_ftp_running = false;
                button_runserver.Text = "run server";
                // stop FTP 
                FtpStop();
            }
        }

        /// <summary>
        /// Opens in the current save path if that folder exists, and otherwise at the desktop. A
        /// chosen folder takes effect only after Setup saves it.
        /// </summary>
        private void button_refer_Click(object sender, EventArgs e)
        { 
            //フォルダ選択ダイアログの作成  
            FolderBrowserDialog fbd = new FolderBrowserDialog();  
            //上部に表示する説明テキストを指定する  
            fbd.Description = "保存先フォルダ";  
            //ユーザーが新しいフォルダを作成できるようにする  
            fbd.ShowNewFolderButton = true;  
            //最初に選択するフォルダを指定する  
            if (Directory.Exists(textBox_savepath.Text))
            {
                fbd.SelectedPath = textBox_savepath.Text;  
            }
            else
            {   
                fbd.RootFolder = Environment.SpecialFolder.Desktop;  
            }
            
            //ダイアログを表示する  
            if (fbd.ShowDialog() == DialogResult.OK)
            {
                textBox_savepath.Text = fbd.SelectedPath;
            }  
            
        }

        /// <summary>
        /// The registry is written only after the listener starts on the new port, so a port that
        /// cannot be bound is never saved. CheckPortUsed also relies on the registry still holding
        /// the old port while it validates.
        /// </summary>
        private void button_savesetting_Click(object sender, EventArgs e)
        {
            bool result = true;
            
            result = CheckSetting();

            if (result == true)
            {
                // Releases the old port before rebinding, so keeping the same port does not
                // collide with the running listener.
                FtpStop();
                if (FtpStartByForm() == true)
                {
                    SaveSetting();
                    this.Visible = false;
                }
                else
                { 
                    // On a failed start, the form stays visible with the port box marked.
                    textBox_port.BackColor = System.Drawing.Color.Red;                
                }
            }
            
        }

        /// <summary>
        /// Reloading from the registry discards unsaved edits, including the printer choice, before
        /// the form hides.
        /// </summary>
        private void button_cancel_Click(object sender, EventArgs e)
        {
            LoadSetting();

            textBox_port.BackColor = textBox_savepath.BackColor;
            textBox_username.BackColor = textBox_savepath.BackColor;
            textBox_password.BackColor = textBox_savepath.BackColor;

            this.Visible = false;
            
            
        }
        private void button_loadsetting_Click(object sender, EventArgs e)
        {
            LoadSetting();

        }

        /// <summary>
        /// The form starts minimized and out of the taskbar, so this and the Setup menu item are
        /// how it is shown.
        /// </summary>
        private void notifyIcon1_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            this.WindowState = FormWindowState.Normal;
            this.Visible = true;
            this.Activate();
        }

        private void contextMenuStrip1_Opening(object sender, CancelEventArgs e)
        {
        }

        private void ToolStripMenuItem_Setup_Click(object sender, EventArgs e)
        {
            this.WindowState = FormWindowState.Normal;
            this.Visible = true;
            this.Activate();
        }

        /// <summary>
        /// The listener is stopped first. Close then goes through Form1_FormClosing, which decides
        /// whether the form really closes.
        /// </summary>
        private void ToolStripMenuItem_Exit_Click(object sender, EventArgs e)
        {
            FtpStop();
            this.Close();
        }
        private void Form1_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Every close attempt reloads the saved settings, including closes that are cancelled
            // to hide the form.
            LoadSetting();
            this.Visible = false;
            // Only a close by the user or by Windows shutting down goes ahead. For any other reason
            // the close is cancelled and the form stays hidden in the tray.
            if (e.CloseReason == CloseReason.UserClosing || e.CloseReason == CloseReason.WindowsShutDown)
            {
                // Form is closing by the user or by Windows shutting down.
                // The tray icon is taken down first: Mono hangs on exit while it is still shown.
                notifyIcon1.Visible = false;
            }
            else
            {
                // Cancelling keeps the process alive, with the form hidden and reachable from the
                // tray icon.
                e.Cancel = true;
            }
        }


    }
}
