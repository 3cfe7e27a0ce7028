using System;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.Sockets;


namespace SolsaVan.Net
{
    //  TextTcpSocket
    // 
    //  This class is a base class for client sockets which provides a simple send/receive string 
    //  text-based interface over TCP - important concept is that we are sending/receiving 
    //  ... bunch of 'text'
    //
    //  This class is intended to be used by derived classes which provide Blocking and NonBlocking versions of
    //  this class. This gives the end-user greater control over how the socket behaves.
    // 
    //  Whats the difference between 'NonBlocking' and 'Blocking'? 
    //
    //  Under the hood: In non-blocking, the client uses select to determine if the TCP socket 
    //  has buffered data (i.e. is ready to read) before then performing a recv on it
    //  So we are optimising the number of calls in the back-end to TCP which is a significant issue during receiving and sending access to TCP
    //

    
    /// <summary>
    /// A class to implement a connection-based TCP socket supporting text-based send and receive
    /// </summary>
    internal class TextTcpSocket : IDisposable
    {
        #region "Private Members" =============================================================
        protected EndPoint _serverEndPoint; //Remote IP and Port number
        protected Socket TcpSocket; //The tcp socket

        private bool _isDisposed = false; //To fix nunit issue
        /// <summary>
        /// This buffer caps each Socket.Receive call at 1024 bytes.
        /// </summary>
        private byte[] _receiveBuffer = new byte[1024];
        /// <summary>
        /// UTF-16 little-endian, so most characters take two bytes. Both ends must agree on
        /// TextEncoding or the text will not match.
        /// </summary>
        private System.Text.Encoding _textEncoding = System.Text.Encoding.Unicode;  

        protected string _errorDescription = "";
        #endregion

        //Constructors
        public TextTcpSocket(string ip_or_hostname, int server_port)
            : this(ip_or_hostname, AddressFamily.InterNetwork, server_port)
        {
            //IPAddress: InterNetwork => IPv4, InterNetworkV6 => IPv6
        }

        public TextTcpSocket(string ip_or_hostname, AddressFamily address_family, int server_port)
            : this(new IPEndPoint(IpOrHostToIPAddress(ip_or_hostname, address_family), server_port))
        {
        }

        public TextTcpSocket(EndPoint server_end_point)
        {
            _serverEndPoint = server_end_point;
            TcpSocket = new Socket(_serverEndPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
        }

        public TextTcpSocket(Socket tcp_socket)
        {
            // Used for sockets returned by Accept. _serverEndPoint is left null, so ServerEndPoint
            // returns null for these.
            TcpSocket = tcp_socket;
        }

       

        #region "Public Interface" =============================================

        /// <summary>
        ///     Sets and gets the text encoding that we are sending and receivng with..
        /// </summary>
        public System.Text.Encoding TextEncoding
        {
            get { return _textEncoding; }
            set { _textEncoding = value; }
        }

        public EndPoint ServerEndPoint
        {
            get { return _serverEndPoint; }
        }
        
        public string Receive() //Returns an empty string if no data available..
        {
            // Only bytes already buffered are read, and nothing waits for more. A message that
            // arrives in pieces can therefore come back over several calls.
            int avail = TcpSocket.Available; //bytes available on socket..
            int bytesToGet = 0;
            int bytesGot = 0;
            string chunk = ""; //Chunk of available data as string... (string because we are txt sockets)

            while (avail > 0)
            {
                // For example, 2500 available bytes are read as 1024, 1024 and then 452.
                bytesToGet = Math.Min(_receiveBuffer.Length, avail);

                //Receive some
                bytesGot = TcpSocket.Receive(_receiveBuffer, 0, bytesToGet, SocketFlags.None);

                if (bytesGot > 0)
                {
                    //Append the payload into the buffer
                    chunk += _textEncoding.GetString(_receiveBuffer, 0, bytesGot);
                }
                // The loop ends once the bytes counted in Available have been taken.
                avail -= bytesGot; //Update counter..
            }
            return chunk; //Will be empty or hold the received text
        }

        /// <summary>
        ///     If no data available, will wait poll_timeout_milliseconds
        /// </summary>
        /// <param name="received_text"></param>
        /// <returns></returns>
        public bool PollReceive(ref string received_text, int poll_timeout_milliseconds)
        {
            //Poll returns true if data has arrived..
            if (TcpSocket.Poll(poll_timeout_milliseconds * 1000, SelectMode.SelectRead))
            {
                // Poll takes microseconds, so 250 ms becomes 250000. Poll is also true when the
                // peer has closed the connection; Available is then 0 and received_text is set to
                // "".
                received_text = Receive();
                return true;
            }
            return false;
        }

        public int Send(string text)
        {
            // Returns a byte count, not a character count: with Unicode, "abc" returns 6.
            return TcpSocket.Send(_textEncoding.GetBytes(text));
        }

        public void Disconnect()
        {
            try
            {
                // The argument false means this socket cannot be reused afterwards. Exceptions are
                // swallowed so this can be called on a socket that is not connected.
                TcpSocket.Disconnect(false);
            }
            catch (Exception) { }

        }

        public void CloseAndDestroy()
        {
            try
            {
                // Shutdown throws on a socket that is not connected, such as a listening one. It
                // is ignored so that Close still runs.
                TcpSocket.Shutdown(SocketShutdown.Both);
            }
            catch (Exception) { }
            TcpSocket.Close();
        }

        public string ErrorDescription { get { return _errorDescription; } }

        public static IPAddress IpOrHostToIPAddress(string ip_or_hostname, AddressFamily address_family)
        {
            if (ip_or_hostname == "")
                return IPAddress.Any;

            IPAddress ip = null;
            // A literal address string comes back as that address. An unknown host name throws
            // from here.
            IPAddress[] host_addresses = Dns.GetHostAddresses(ip_or_hostname);
            if (host_addresses != null && host_addresses.Length > 0)
            {
                // The first address in the requested family wins. If none match, null is returned,
                // and building an IPEndPoint from null then throws.
                for (int i = 0; ip == null && i < host_addresses.Length; i++)
                {
                    if (host_addresses[i].AddressFamily == address_family)
                        ip = host_addresses[i];
                }
            }
            return ip;
        }
        #endregion

        //Disposable stuff
        #region -- dispose pattern --
        protected virtual void Dispose(bool disposing)
        {
            if (!_isDisposed)
            {
                if (disposing)
                {
                    try
                    {
                        TcpSocket?.Dispose();
                    }
                    catch { }
                }

                // Set whatever the value of disposing, so a second Dispose does nothing.
                _isDisposed = true;
            }
        }

        public void Dispose()
        {
             Dispose(true);
        }
        #endregion
    }
}
