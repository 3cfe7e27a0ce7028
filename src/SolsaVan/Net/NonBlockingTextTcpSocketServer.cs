using System;
using System.Collections.Generic;
using System.Net.Sockets;

namespace SolsaVan.Net
{
    /*
    This is a Non-blocking tcp-based server text-based socket - it is a text-based version
    of the Asynchronous Reliable Connection Based File Transfer Objects - exception is that that version
    also has an internal (non-blocking 'thread') ...This works differently as it allows you (the client) to implement the 
    poll calls - connect/accept and receive.. this means that you must call these methods (the client is resposible)
    i.e (listen, accept, receive...)
    */

    internal class NonBlockingTextTcpSocketServer : TextTcpSocket 
    {
        /// <summary>
        /// A client's position in this list is its index for Client and DisconnectClient, and
        /// removing an entry moves every later client down by one place.
        /// </summary>
        private List<TextTcpSocket> _connectedClients = new List<TextTcpSocket>(256);
        private object _locker = new object();

        public NonBlockingTextTcpSocketServer(string ip_or_hostname, int server_port)
            : base(ip_or_hostname, server_port)
        {
            //Note here that we are a non-blocking server
            TcpSocket.Blocking = false; //Both SendText and ReceiveText will be non-blocking...
        }

        public NonBlockingTextTcpSocketServer(string ip_or_hostname, AddressFamily address_family, int server_port)
            : base(ip_or_hostname, address_family, server_port)
        {
            //Note here that we are a non-blocking server
            TcpSocket.Blocking = false; //Both SendText and ReceiveText will be non-blocking...
        }

        public NonBlockingTextTcpSocketServer(System.Net.EndPoint server_end_point)
            : base(server_end_point)
        {
            //Note here that we are a non-blocking server
            TcpSocket.Blocking = false; //Both SendText and ReceiveText will be non-blocking...
        }

        #region "User Methods" ==================================================

        //  A basic connection-oriented listen/send/receive wrapper
        //  Main application should 
        //   1. Call Listen
        //   2. Each client application run loop should
        //      a. Call ConnectPendingClients, 
        //      b. Iterate through connected clients using Client
        //  
        public void Listen(int max_pending_connections)
        {
            //Allows us to accept connections on the TCP socket
            TcpSocket.Bind(_serverEndPoint);
            // Bind has to come before Listen, and both must run before ConnectPendingClients,
            // because polling an unbound socket reports nothing to accept.
            TcpSocket.Listen(max_pending_connections);
        }

        public bool PendingConnectionRequest()
        {
            // A zero timeout checks and returns at once. On a listening socket, readable means at
            // least one connection is queued for Accept.
            return TcpSocket.Poll(0, SelectMode.SelectRead);
        }

        public TextTcpSocket Client(int client_index)
        {
            return _connectedClients[client_index];
        }

        public int ClientCount
        {
            get { return _connectedClients.Count; }
        }

        //Returns the index that the new clien t was connected into
        public int ConnectPendingClients()
        {
            // A result of -1 means no connection was waiting on this call.
            int new_client_index = -1;

            if (PendingConnectionRequest())
            {
                lock (_locker)
                {
                    // Count is read before the Add, so it equals the new entry's index. For
                    // example, with 3 clients connected the new one gets index 3.
                    new_client_index = _connectedClients.Count; //Index of newly connected client..
                    _connectedClients.Add(new TextTcpSocket(TcpSocket.Accept()));
                }
            }
            return new_client_index;
        }

        public void DisconnectClient(int client_index)
        {
            // The socket is closed before its entry is removed. Any index held for a client above
            // client_index now points one place too far.
            Client(client_index).CloseAndDestroy();
            _connectedClients.RemoveAt(client_index);
        }

        #endregion

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                lock (_locker)
                {
                    // Clients are disposed first, then the base disposes the listening socket.
                    _connectedClients.ForEach(client => client.Dispose());
                }
            }
            base.Dispose(disposing);
        }
    }
}
