/*
 * Declares a network license client that must be initialised with a server host and port before
 * use; each operation returns a bool, alongside error and received-text properties.
 */
namespace SolsaVan.Net
{
    public interface NetLicense_Interface
    {
        /// <summary>
        /// This must be used after class creation
        /// </summary>
        bool Initialise(string server_ip_or_hostname, int server_port);

        string ErrorDescription { get; }

        string[] CommandParameters { get; }
        string ReceivedText { get; }

        bool GrabLicense(string network_key);

        bool HeartBeat();

        bool ReleaseLicense();

        bool GetServerInfo();

        bool GetFile();

        bool GetConnectedClients();
    }
}
