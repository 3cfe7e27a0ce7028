using System.Net.Sockets;


namespace SolsaVan.Net
{
    internal partial class NonBlockingTextTcpSocketServer : TextTcpSocket 
    {
        
    }
}
