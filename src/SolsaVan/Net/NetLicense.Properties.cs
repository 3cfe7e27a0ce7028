namespace SolsaVan.Net
{
    /// <summary>
    ///     A class that allows applications to interface with the network-based
    ///     NetLicense Server/Client licensing system (i.e. floating)
    /// </summary>
    public partial class NetLicense
    {
        //Core API members
        
        string _serverIpOrHostname = ""; //The server ip/hostname we are connecting with //bugfix for ipv4

        public string[] CommandParameters { get; private set; } = new string[]{};
        
        /// <summary>
        /// Reset per command; then holds the server's first fail parameter or a local or transport
        /// error message.
        /// </summary>
        public string ErrorDescription { get; private set; } = "";

        public string ReceivedText { get; private set; } = ""; //Useful for debugging to see the raw result back
    }
}
