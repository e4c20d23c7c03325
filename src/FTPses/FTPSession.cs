/*
 * Runs one client's FTP control connection for a server that accepts uploads and passes them on to
 * be printed. The constructor takes over an accepted socket, sends the greeting and starts an
 * asynchronous receive loop. In that loop CommandReceived parses each received chunk as one
 * command, lets only USER and PASS through before login, and dispatches to CWD, TYPE, PORT or
 * STOR. PORT records the client's data endpoint, which STOR later uses through GetDataSocket to
 * open an active-mode connection, write the upload to a file under the server root, hand it to the
 * owning form for printing and delete it. Disconnect closes every socket and unregisters the
 * session from the form.
 */
using System;
using System.Net.Sockets;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace FTPses
{
	/// <summary>
	/// FTP 
	/// </summary>

	internal class FTPSession
	{
		string _userconnect = "";       // user ID to connect 
		DateTime _lastcmdtime;      // last command time
		DateTime _conntime;         // connect time

        Socket _clientsocket;      
        Socket _datasocket;
		TcpListener    DataListener;  
		/// <summary>
		/// Upload limit in bytes; STOR aborts with 552 once the running total of received bytes
		/// goes past it.
		/// </summary>
		int MaxFileSize = 4000000;
		/// <summary>
		/// User-facing directory in '/' form, not an OS path; it is set by CWD from the raw
		/// argument, reset to "/" on login, and resolved only when combined with a file name in
		/// STOR.
		/// </summary>
		string _dir_saveto;
		bool _authenticated;
		/// <summary>
		/// Null until a valid PORT command fills it; GetDataSocket relies on it, so a STOR without
		/// a prior PORT fails to connect and answers 425.
		/// </summary>
		IPEndPoint[] ClientEndPoints = null;            // client address to connect to for DataSocket

		/// <summary>
		/// One receive fills at most 500 bytes and each receive is parsed as a whole command, so a
		/// longer line would be split across two callbacks and parsed as two commands.
		/// </summary>
		byte[] _commandBuffer = new byte[500];
        FtpServ2Print.Form1 _server;

		internal string SessionID
		{
			get 
			{ 
				// Derived from the connect time, so two sessions accepted within the same tick
				// would share an ID.
				return _conntime.Ticks.ToString(); 
			}
		}

		internal string EndPoint
		{
			get 
			{ 
				// Valid only while the control socket is open, because Disconnect sets
				// _clientsocket to null.
				return _clientsocket.RemoteEndPoint.ToString(); 
			}
		}

		// used to check if this session connection is time out
		// note : this way could not check connected by LAN cable unplug. 
		internal bool IsConnected
		{
			get
			{
                // The session is reported dead, and torn down as a side effect, when the socket is
                // gone or closed, or when the connect time and the last command time print the
                // same HH:mm:ss text; _lastcmdtime defaults to midnight until the first command
                // arrives.
                if (_clientsocket == null || !_clientsocket.Connected || _conntime.ToString("HH:mm:ss") == _lastcmdtime.ToString("HH:mm:ss"))
				{
					Disconnect();
					return false;
				}
				return true;
			}
		}

		internal DateTime LastCommandTime 
		{
			get 
			{ 
				return _lastcmdtime; 
			}
		}
		// ctor
        internal FTPSession(Socket ClientSocket, FtpServ2Print.Form1 serv, string startdir)
		{
			//take over client socket
			_clientsocket = ClientSocket;
            // Setting NoDelay to false leaves Nagle buffering on, so the small control replies may
            // be coalesced.
            ClientSocket.NoDelay = false;

			//update connect time
			_conntime = System.DateTime.Now;

			_server = serv;

			_dir_saveto = startdir;

			// welcome message 
			SendMessage("220 plus_printserver_for_copyboard");             // send wellcome message

			//start receiving client commands
			ClientSocket.BeginReceive(_commandBuffer,0 ,_commandBuffer.Length ,SocketFlags.None ,new AsyncCallback(CommandReceived) ,null);
								   
		}

		//stop session
		internal void Disconnect() 
		{
			// Close client socket, connected or not
			if (_clientsocket != null)
			{
				// Each resource is closed and then nulled, so Disconnect can run more than once
				// without touching closed objects, which matters because several error paths and
				// IsConnected all call it.
				_clientsocket.Close( );
			}
			_clientsocket = null;

			//stop listening data
			if ( DataListener != null)
			{
				DataListener.Stop();
			}
			DataListener = null;

			//close data channel
			if (_datasocket != null)
			{
				_datasocket.Close();
			}
			_datasocket = null;
			ClientEndPoints = null;

			_userconnect = null;

            _commandBuffer = null;

            // Unregisters the session from the owning form so it is no longer tracked there.
            _server.RemoveClient(this);

            System.GC.Collect();
		}


		private void CommandReceived(IAsyncResult arg) 
		{
            int read = 0;

			//end async receive
            try
            {
                // A failed EndReceive, for example on a socket Disconnect already closed, leaves
                // read at 0 and falls through to the disconnect below.
                read = _clientsocket.EndReceive(arg);
            }
            catch
            {
            }

			//if nothing received
            if(read == 0)
            {
                // A zero-byte read means the peer closed the connection.
                Disconnect();
                return;
            }

			//get received text
            string szCommand = Encoding.ASCII.GetString(_commandBuffer, 0, read);

            // The text has already been copied into szCommand, so re-arming the receive here
            // cannot overwrite the command being parsed even though the same buffer is reused.
            try
            {
                //try to continue receiving        
                _clientsocket.BeginReceive(_commandBuffer, 0, _commandBuffer.Length, SocketFlags.None, new AsyncCallback(CommandReceived), null);
            }
            catch
            {
                Disconnect();
                return;
            }
            //update last command time
            _lastcmdtime = System.DateTime.Now;

			//parse command from text
			string line = szCommand.TrimStart(new char[]{' '});
			// Parsing example: "USER bob\r\n" finds the space at index 4, giving command "USER"
			// and argument "bob" once the trailing CRLF is removed; "QUIT\r\n" has no space, so
			// the line is trimmed and the whole of "QUIT" becomes the command with a null
			// argument.
			string command = null;
			string command_arg = null;
			int index = 0;

			//find first space
			if((index = line.IndexOf(' ')) == -1)
			{
				// its command without argument
				index = (line = line.Trim()).Length;
			}
			else
			{
				// have argument
				command_arg = line.Substring(index).TrimStart(new char[]{' '});
			}
			//get command
			command = line.Substring(0 , index).ToUpper();
			
			// remove \r\n
			if(command_arg != null && command_arg.EndsWith("\r\n"))
			{
				command_arg = command_arg.Substring(0 , command_arg.Length - 2);
			}


			// Set by the USER and PASS cases so that the authentication gate and the second
			// dispatch below are skipped for them.
			bool noAuth = false;
			_server.AddMessage(command + "\n");
			//handle AUTH commands
			switch (command.ToUpper())
			{
                case "USER": //user
                    // A failed USER leaves _userconnect unchanged, so a following PASS still finds
                    // it empty and gets 503.
                    if (command_arg != null && command_arg.Length > 0 && _server.ftp_user == command_arg)
                    {
                        _userconnect = command_arg;
                        SendMessage("331 User name okay, need password");
                    }
                    else
                    {
                        SendMessage("530 Not logged in. Authentication Failed");
                    }
					noAuth = true;
					break;
                case "PASS": //password
                    // Compares against the initial empty string; after Disconnect the field is
                    // null instead, so this test no longer matches.
                    if (_userconnect == "")
                    {
                        SendMessage("503 Bad sequence of commands");
                        return;
                    }

                    if (_server.ftp_pass == command_arg)
                    {
                        _authenticated = true;
                        // After login the working directory is reset to "/", which GetExactPath
                        // maps to ftp_path itself.
                        _dir_saveto = "/";
                        SendMessage("230 User logged in, proceed");
                    }
                    else
                    {
                        SendMessage("530 Not logged in. Authentication Failed");
                    }
                    noAuth = true;
                    break;
			}

			if (!noAuth)
			{
				if (!_authenticated)
				{
					SendMessage("530 Not logged in. Authentication first");
					return;
				}
				//handle commands

				switch(command.ToUpper())
				{
					// CWD, TYPE, PORT and STOR are the only commands that act; QUIT replies before
					// disconnecting so the 221 still reaches the client.
					case "CWD":		//FTP METHOD //change directory
						CWD(command_arg);
						break;
					case "QUIT":	//FTP METHOD //quit
						SendMessage("221 Service closing control connection");
						Disconnect();
						break;
					case "PORT":	//FTP METHOD //IP "," - "iphigh,iplow,port1,port2" argument for PORT
						PORT(command_arg);
						break;
					case "TYPE":	//FTP METHOD //set transfer type
						TYPE(command_arg);
						break;
					case "STOR":	//FTP METHOD //store data as a file at the server site
						STOR(command_arg , false);
						break;
					case "ACCT":	//FTP METHOD //ACCOUNT INFORMATION
					case "ALLO":	//FTP METHOD //allocate storage (vacuous)
					case "APPE":	//FTP METHOD //append
					case "CDUP":	//FTP METHOD //change to parent dir
					case "DELE":	//FTP METHOD //delete file
					case "HELP":	//FTP METHOD //get help
					case "LIST":	//FTP METHOD //list files
					case "MKD":		//FTP METHOD //make directory
					case "NLST":	//FTP METHOD //name list print dir
					case "NOOP":	//FTP METHOD //nothing
					case "MODE":	//FTP METHOD //transfer mode
					case "PASV":	//FTP METHOD //passive mode
					case "PWD":		//FTP METHOD //Print working directory 
					case "REIN":	//FTP METHOD //reinitialize
					case "REST":	//FTP METHOD //File transfer restart
					case "RETR":	//FTP METHOD //retrieve
					case "RMD":		//FTP METHOD //remove directory
					case "RNFR":	//FTP METHOD //rename from
					case "RNTO":	//FTP METHOD //rename to
					case "SITE":	//FTP METHOD //site-specific commands such as CHMOD, SHOWGROUPS, IDLE, etc. 
					case "SMNT":	//FTP METHOD //Mount file structure
					case "STAT":	//FTP METHOD //status
					case "STOU":	//FTP METHOD //Store file with a unique name guaranteed 
					case "STRU":	//FTP METHOD //file structure
					case "SYST":	//FTP METHOD //system
					case "LPRT":	//IPv6 extensions
					case "LPSV":
					case "ADAT":
					case "AUTH":
					case "CCC":
					case "CONF":
					case "ENC":
					case "MIC":
					case "PBSZ":
					case "FEAT":
					case "OPTS":
					case "EPRT":
					case "EPSV":
					case "LANG":
					case "MDTM":
					case "MLSD":
					case "MLST":
					case "SIZE":
						// Recognised FTP verbs are named in the reply, while anything else gets
						// the generic 500.
						SendMessage("500 command unrecognized. " + command.ToUpper() + " unsupported");
						break;
					default:
						SendMessage("500 command unrecognized. ");
						break;
				}
			}
		}
	//+----------------+//
	//| APPLICATION    |//
	//+----------------+//

        void CWD(string command_arg)
        {
            // The argument is stored as given, so "CWD sub" followed by "STOR a.jpg" resolves to
            // "sub/a.jpg", which GetExactPath anchors at the root as "/sub/a.jpg" rather than
            // relative to an earlier CWD.
            string strpath = command_arg;
            if (DirectoryExists(strpath))
            {
                _dir_saveto = strpath;
                SendMessage("250 Requested action okay, completed. CWD successful");
            }
            else
            {
                SendMessage("550 Requested action not taken. System can't find directory");
            }
        }


		private void TYPE(string command_arg)
		{
			// Only ASCII and image types are accepted, and accepting one changes nothing, since
			// STOR always copies the received bytes unchanged.
			string type = (command_arg ?? "").Trim().ToUpper();
			if(type == "A" || type == "I")
			{
				SendMessage("200 Command okay. Type " + type + " Accepted");
			}
			else
			{
				SendMessage("500 Unknown Type. Syntax error, command unrecognized");
			}
		} // end TYPE

		private void PORT(string command_arg)
		{
			string[] para = (command_arg ?? "").Split(new char[] { ',' });
			byte port_high, port_low;
			// The last two fields must each fit in a byte; the first four are not checked here,
			// only by the address parse below.
			if(para.Length != 6 || !byte.TryParse(para[4], out port_high) || !byte.TryParse(para[5], out port_low))
			{
				SendMessage("550 Requested action not taken. Invalid arguments");
				return;
			}

			//IP
			string host = para[0] + "." + para[1] + "." + para[2] + "." + para[3];

			//Port
			int port = (port_high << 8 | port_low);


			_server.AddMessage("#debug PORT ClientIP:" + host + "\n");

		
			//We will only connect to this ClientAddress for DataSocket !!
			IPAddress[] testIPAddr = new IPAddress[1];


			// If IP address dotted string, then make an Address object out of it
			if (!IPAddress.TryParse(host , out testIPAddr[0]))
			{
				//Its not an IP address its a DNS address, so get the iP address for this DNS
				try
				{
					testIPAddr[0] = Dns.GetHostEntry(host).AddressList[0];
				}
				catch
				{
					SendMessage("550 Requested action not taken. Invalid arguments");
					return;
				}
			}

			// Data connections are restricted to the same address the control connection came
			// from; any other host is refused with 550.
			if (!testIPAddr[0].Equals(((IPEndPoint)_clientsocket.RemoteEndPoint).Address))
			{
				SendMessage("550 Requested action not taken. Data connection only to the client's own address");
				return;
			}

			 // The array always has one element here, so GetDataSocket has a single endpoint to
			 // try.
			 ClientEndPoints = new IPEndPoint[testIPAddr.Length];

			//Fill 'ClientEndPoints' with address and passed port
			for (int i=0; i < testIPAddr.Length; i++)
			{
				ClientEndPoints[i] = new IPEndPoint(testIPAddr[i], port);
			}
			SendMessage("200 Command okay. Ready to connect " + host);
		}
		
		private void STOR(string command_arg , bool unique)
		{
			Stream stream = null;
			string fullFilePath = null;		//file save path
			string fileName = null;
			
			if(command_arg == null)
			{
				SendMessage("550 Requested action not taken.");
                return;
				
			}
			_server.AddMessage("#debug arg STOR:" + command_arg + "\n");

			try
			{
                //////////// create file
                fileName = command_arg;

                // The file name is appended to the current directory, so with _dir_saveto "/" and
                // name "a.jpg" the input is "//a.jpg", which GetExactPath turns into ftp_path plus
                // "\a.jpg"; a name that escapes the root throws and lands in the 550 reply below.
                fullFilePath = GetExactPath(_dir_saveto + "/" + fileName);

                _server.AddMessage("#debug GetExactPath file:" + fullFilePath + "\n");

                ////no concern about same filename 
                if (File.Exists(fullFilePath))
                {
                    _server.AddMessage("#debug " + fullFilePath + " same name already exist!!\n#debug deleting it \n");
                    // An existing file with the same name is replaced rather than refused.
                    File.Delete(fullFilePath);
                }
                //create and open file
                stream = File.OpenWrite(fullFilePath);
				// 150 is sent only after the file opened, and before the data connection is
				// attempted.
				SendMessage("150 File status okay. about to open data connection.");
			}
			catch
			{
				SendMessage("550 Requested action not taken. Access denied or directory dosen't exist");
				return;
			}

			//receive file datas
			_datasocket = GetDataSocket();
			// If the data connection fails, the empty file just created is removed before replying
			// 425.
			if(_datasocket == null)
			{
				stream.Close();
				File.Delete(fullFilePath);
				SendMessage("425 Can't open data connection.");
				return;
			}
			try
			{
				int read = 0;
                int nRecieveRetryCount = 0;
                if (stream != null)
                {
                    read = 1;
                    int nRecieveSize = 0;
                    // Reads continue until a zero-byte read, which the retry logic below turns
                    // into a finish once it has happened five times in total.
                    while (read > 0)
                    {
                        // Each chunk is at most 10000 bytes; the size check runs before writing,
                        // so the file never holds more than MaxFileSize bytes.
                        byte[] buffer = new byte[10000];
                        read = _datasocket.Receive(buffer);
                        if (read > 0)
                        {
                            nRecieveSize += read;

                            //too big check
                            if (nRecieveSize > MaxFileSize)
                            {
                                _datasocket.Shutdown(SocketShutdown.Both);
                                _datasocket.Close();
                                _datasocket = null;
                                GC.Collect();

                                stream.Close();
                                File.Delete(fullFilePath);
                                SendMessage("552 Requested file action aborted. Exceeded storage allocation");
                                return;
                            }
                            stream.Write(buffer, 0, read);
                        }
                        else
                        {
                            System.Threading.Thread.Sleep(100);
                            nRecieveRetryCount++;
                            // The counter is never reset, so zero reads across the whole transfer
                            // are counted; the first four set read back to 1 and keep looping
                            // after a 100 ms pause, and the fifth ends the loop.
                            if (nRecieveRetryCount < 5)
                            {
                                read = 1;
                            }
                        }
                    }
                }

                //close datasocket
                _datasocket.Shutdown(SocketShutdown.Both);
                _datasocket.Close();
				_datasocket = null;
				System.GC.Collect();
				// The file must be closed before printing so the printer code can open the
				// complete contents.
				stream.Close();

                // Blocks until the owning form reports the print result; the uploaded file is
                // deleted afterwards whether or not printing succeeded.
                bool bPrintResult = _server.PrintRecievedImage(fullFilePath);

                _server.AddMessage("#debug wait print end.\n#debug print result:" + bPrintResult.ToString() + "\n");

                if (File.Exists(fullFilePath))
                {
                    File.Delete(fullFilePath);
                }

                // The final reply reports the print outcome rather than just the transfer, so a
                // complete upload that fails to print gets 426.
                if (bPrintResult)
                {
                    SendMessage("226 Transfer complete. Closing data connection");
                }
                else
                {
                    SendMessage("426 Connection closed; transfer aborted");
                }
			}
			catch
			{
				// Any exception during receive, write or print closes the stream and data socket
				// and removes the file.
				stream.Close();
				if (_datasocket != null)
				{
					_datasocket.Close();
					_datasocket = null;
				}
				File.Delete(fullFilePath);
				SendMessage("426 Connection closed; transfer aborted");
			}
		}

        //relative path
		string GetExactPath(string userpath)
		{
			// Paths without a leading slash are treated as rooted at the server root, so "a.jpg"
			// and "/a.jpg" resolve alike.
			if(!userpath.StartsWith("/"))
			{
				userpath = "/" + userpath;
			}
			string path = _server.ftp_path + userpath.Replace("/" , "\\");
			// Collapses doubled separators such as those from "//" or from an ftp_path that
			// already ends in a backslash.
			path = path.Replace("\\\\" , "\\");

			string basePath = Path.GetFullPath(_server.ftp_path + "\\");
			// The trailing separator makes the prefix test match whole directory names, so a root
			// of "C:\ftp" does not accept "C:\ftp2\x".
			if (!basePath.EndsWith("\\"))
			{
				basePath = basePath + "\\";
			}
			// Resolving with Path.GetFullPath expands ".." segments, so "/../x" is compared after
			// resolving and throws when it leaves the root.
			if (!Path.GetFullPath(path).StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
			{
				throw new UnauthorizedAccessException();
			}

			return path;
		}

		//Check if directory exists or not
        bool DirectoryExists(string userpath)
		{
			try
			{
				// Any exception, including the root check in GetExactPath or a null argument from
				// a bare CWD, is reported as "not found" instead of propagating.
				return Directory.Exists(GetExactPath(userpath));
			}
			catch
			{
				return false;
			}
		}

        private void SendMessage(string text)
        {
            try
            {
                //add endofline
                if (!text.EndsWith("\r\n"))
                {
                    // Replies are framed with CRLF as FTP requires, and are encoded as ASCII.
                    text = text + "\r\n";
                }
                //get message bytes
                byte[] bMessage = System.Text.Encoding.ASCII.GetBytes(text);

                //send
                _clientsocket.Send(bMessage);
            }
            catch
            {
                // A failed send ends the session; the text is still logged below even in that
                // case.
                Disconnect();  //if cannot receive assume error communicating, and exit session
            }

            _server.AddMessage(text + "\n");
        }

        private Socket GetDataSocket()                             // Gets a socket to the data channel in active mode.
        {
            Socket retSocket = null;
            try
            {
                // An IPv4 TCP socket is used, matching the IPv4 endpoint built from the PORT
                // arguments.
                retSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp); // Got client end point info from PORT CMD
                bool bConnected = false;
                for (int index = 0; index < ClientEndPoints.Length; index++)   // Iterate till connects to one of the Client's Address and Port
                {
                    try
                    {
                        // The first endpoint that accepts a connection wins; failures are
                        // swallowed so the next one can be tried.
                        retSocket.Connect(ClientEndPoints[index]);
                        bConnected = true;
                        break;
                    }
                    catch               // Go for next address
                    { }
                }
                // Reaching this point with no connection, or with ClientEndPoints still null,
                // leads to the catch, which closes the socket and returns null.
                if (bConnected == false)
                    throw new Exception();
            }
            catch
            {
                if (retSocket != null)
                {
                    retSocket.Close();
                }
                return null;
            }
            finally
            {
                // Runs on both success and failure, so any listener left over is stopped before
                // the data socket is returned.
                if (DataListener != null)
                {
                    // No need to listen anymore
                    DataListener.Stop();
                    DataListener = null;
                    System.GC.Collect();
                }
            }
            return retSocket;
		} // end GetDataSocket()

        private bool Fullpath(string strpath)
        {
            // True whenever the string contains at least one '/', since splitting "a/b" yields two
            // parts; a plain "a" yields one.
            if ((strpath.Split(new char[] { '/' })).Length > 1)
            {
                return true;
            }
            else
            {
                return false;
            }
        }
    } // end class FTP
}
