/*
 * Runs a TCP command server for the shell. A listener on the address and port from the settings
 * accepts one client at a time on a background task, reads one block of text, runs each
 * semicolon-separated command through RegisteredFunctions against the shell view model, and sends
 * the results back. Status text and the last received command go through the shared ServerCom in
 * Message. StopServer stops the listener, which makes the blocked accept throw and ends the loop.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using Caliburn.Micro;
using GALLANIX.DalleNix.Model.Structures;
using System.Net;
using System.Net.Sockets;
using GALLANIX.DalleNix.Properties;
using System.Windows.Threading;
using System.Runtime.CompilerServices;

namespace GALLANIX.DalleNix.ViewModel.Devices
{
    public class ServerViewModel : Screen
    {
        public ServerCom Message
        {
            get { return _message; }
            set { _message = value; NotifyOfPropertyChange(() => Message); }
        }
        public BindableCollection<ServerCom> ServerCommunication
        {
            get { return _serverCommunication; }
            set { _serverCommunication = value; NotifyOfPropertyChange(() => ServerCommunication); }
        }

        public bool ServerStarted
        {
            get { return _serverStarted; }
            set { 
                _serverStarted = value; 
                NotifyOfPropertyChange(() => ServerStarted); 
            }
        }

        private BindableCollection<ServerCom> _serverCommunication = new BindableCollection<ServerCom>();
        private ServerCom _message;
        private bool _serverStarted = false;
        private TcpClient _client;
        private TcpListener _server;
        private ShellViewModel _shellViewModel;

        public ServerViewModel(ShellViewModel shellViewModel)
        {
            DisplayName = "Server";

            _shellViewModel = shellViewModel;

            StartServer();
        }

        public void StartServer()
        {
            Message = new ServerCom();
            try
            {
                _server = new TcpListener(IPAddress.Parse(Settings.Default.ServerAddress), Settings.Default.ServerPort);
                _server.Start();
                ServerStarted = true;
                // BeginInvoke at Background priority only defers the start of the loop. Task.Run
                // then moves the loop off the dispatcher thread, so the blocking accept does not
                // freeze the view.
                Dispatcher.CurrentDispatcher.BeginInvoke(new Action(() =>
                    Task.Run(() =>
                    {
                        while (true)
                        {
                            Message.ServerMessage = $"Waiting for a connection... ";

                            try
                            {
                                // This call blocks until a client connects. Once the listener is
                                // stopped it throws, and the catch below turns that into the
                                // stopped state and leaves the loop.
                                _client = _server.AcceptTcpClient();
                            }
                            catch
                            {
                                _server.Stop();
                                ServerStarted = false;
                                Message.ServerMessage = "Server is stopped";

                                break;
                            }
                            // Each connection is served by a single ClientListener call, after
                            // which the loop goes back to waiting.
                            ClientListener();
                        }
                    })), DispatcherPriority.Background);
            }
            catch (SocketException)
            {

                // This is reached when Start throws a SocketException, for example when the port
                // is already in use.
                _server.Stop();
                ServerStarted = false;
                Message.ServerMessage = "Server is stopped";
            }
        }
        
        private void ClientListener()
        {

            if (_client != null && _client.Connected)
            {
                RegFuncResult regFuncResult;
                byte[] bytes = new Byte[256];
                String message;

                Message.ServerMessage = $"{_client.Client.RemoteEndPoint} Connected!";

                NetworkStream stream = _client.GetStream();
                // Only one Read of at most 256 bytes is made, so every command must arrive in that
                // block. A Read that returns 0 gives an empty string and no commands.
                message = System.Text.Encoding.ASCII.GetString(bytes, 0, stream.Read(bytes, 0, bytes.Length));

                // For example, "A;B;" splits into "A", "B" and "", and the empty part is skipped.
                // The loop variable shadows the _message field.
                foreach (string _message in message.Split(';'))
                {
                    if (!string.IsNullOrEmpty(_message))
                    {
                        Message.ReceivedMessage = _message;

                        regFuncResult = RegisteredFunctions.Run(_shellViewModel,
                                                                            Message.ReceivedMessage);

                        foreach (string res in regFuncResult.Results)
                        {
                            Console.WriteLine(res);
                            if (res != "")
                            {
                                _client.Client.Send(regFuncResult.StringToByteArray(res));
                                _client.Client.Send(regFuncResult.StringToByteArray("\n"));
                            }
                        }
                        
                        // Each non-empty result is sent followed by "\n". After all results of a
                        // command, an ESC character ends the reply, even when no result was sent.
                        _client.Client.Send(regFuncResult.StringToByteArray('\x1b'.ToString()));
                        System.Threading.Thread.Sleep(10);
                    }
                }
            }


        }

        public void StopServer()
        {
            _server.Stop();
            if (_client != null)
                _client.Close();
            // The accept loop's catch may afterwards replace this text with its own stopped
            // message.
            Message.ServerMessage = "Server Closed!";
            ServerStarted = false;
        }
    }

    /// <summary>
    /// Holds the server's status text and the last received command with change notification. The
    /// background accept loop writes to it.
    /// </summary>
    public class ServerCom : PropertyChangedBase
    {
        private string _receivedMessage;
        private string _servermessage;
        public string ReceivedMessage
        {
            get { return _receivedMessage; }
            set { _receivedMessage = value; NotifyOfPropertyChange(() => ReceivedMessage); }
        }

        public string ServerMessage
        {
            get { return _servermessage; }
            set { _servermessage = value; NotifyOfPropertyChange(() => ServerMessage); }
        }
    }

}
