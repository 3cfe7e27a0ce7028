using System;
using System.Net.Sockets;
using System.Net;

namespace SolsaVan.Net
{
    /*
    This is a blocking client-side tcp-based text-based socket - i.e. send/receive bunch of text...
    */

    internal class BlockingTextTcpSocketClient : TextTcpSocket 
    {
        public BlockingTextTcpSocketClient(string ip_or_hostname, int server_port)
            : base(ip_or_hostname, server_port)
        {
            // The base constructor runs first, so the socket already exists when this is set.
            TcpSocket.Blocking = true; //Both SendText and ReceiveText will be blocking
        }

        public BlockingTextTcpSocketClient(string ip_or_hostname, AddressFamily address_family, int server_port)
            : base(ip_or_hostname, address_family, server_port)
        {
            TcpSocket.Blocking = true; //Both SendText and ReceiveText will be blocking
        }

        public BlockingTextTcpSocketClient(EndPoint server_end_point)
            : base(server_end_point)
        {
            TcpSocket.Blocking = true; //Both SendText and ReceiveText will be blocking
        }



        //Call before sending or receiving any text
        public bool Connect() //Fail returns false
        {
            try
            {
                TcpSocket.Connect(_serverEndPoint);
                // Clearing here means a successful retry leaves no stale message from an earlier
                // failed attempt.
                _errorDescription = "";
                return true;
            }
            catch (Exception e)
            {
                // Connect never throws; the caller gets false and reads the reason from the stored
                // description.
                _errorDescription = "Connect Error: " + e.Message;
            }

            return false;
        }
    }
}
