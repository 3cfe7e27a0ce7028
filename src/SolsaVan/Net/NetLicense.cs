using System;
using System.Linq;

using PriraTor.Primitives.Extensions;


namespace SolsaVan.Net
{
    /// <summary>
    ///     A class that allows applications to interface with the network-based
    ///     NetLicense Server/Client licensing system (i.e. floating)
    /// </summary>
    public partial class NetLicense : NetLicense_Interface
    {
        /// <summary>
        /// Replaced with a fresh client after every exchange; stays null until Initialise
        /// constructs one.
        /// </summary>
        private BlockingTextTcpSocketClient _textTcpSocket; //The client tcp socket
        // public members =================================================================================================
                
        public bool Initialise(string server_ip_or_hostname, int server_port)
        {
            // Any exception from the client constructor is turned into a false return with its
            // message kept.
            try
            {
                //Remember the server ip/hostname we were passed in here - This is because of odd non-windows .NET TCPSocket behavior
                _serverIpOrHostname = server_ip_or_hostname; 

                //This will resolve a userfriendly ip_or_hostname to an IP address
                _textTcpSocket = new BlockingTextTcpSocketClient(server_ip_or_hostname, server_port); 

                // Only construction is checked here; Connect is called per command in Communicate.
                return true;
            }
            catch (Exception e)
            {
                // The hostname has already been stored, so later timeout messages still name it.
                ErrorDescription = e.Message;
            }
            return false;
        }

        //  SendCommand
        //
        //  This method is the workhorse of this class:
        //   - It builds a command text string correctly based on the parameters to be passed in to the NetLicense Server
        //   - It sends this command to the server and awaits for a response (this is a blocking method)
        //   - It determines whether the command succeeded (as a bool) often without needing the client to parse the response
        //   - It places all of the parameters returned by the server (as an array of strings) ready for the client to obtain
        // 
        private bool SendCommand(
            string command_keyword,              //i.e "grab"               (this is the command to be executed on the server)
            string[] optional_parameters,        //i.e a network key such as "streamscanpro,classicportrait"
            ref string received_text,             //i.e "[grab_ok("param1","param2","param3")]"
            ref bool command_succeeded,           //For i.e true (i.e. this bool is a summary for the client 99% of time)
            ref string[] command_parameters       //i.e "param1","param2","param3" (useful for keeping track and updating license structure, and for extracting license)
            )
        {
            // Outputs are reset first so every false return leaves empty text, false and no
            // parameters.
            received_text = "";
            command_succeeded = false;
            command_parameters = new string[] { };

            //Add parameters (if any) to command text. Each parameter is surrounded
            //by double quotes and separated from the previous one by a comma


            string txt = string.Format(System.Globalization.CultureInfo.InvariantCulture, "[{0}(\"{1}\",\"{2}\",\"{3}\",\"{4:yyyy/MM/dd HH:mm:ss}\",\"{5:yyyy/MM/dd HH:mm:ss}\"",
                                                command_keyword, //Possible Commands are 'grab,serverinfo,getfile,heartbeat,release,listclients'
                                                Environment.MachineName,  //sender machine name
                                                Environment.UserDomainName, //sender domainname name
                                                Environment.UserName, //sender siginin name
                                                DateTime.Now, //our sent (local) time
                                                DateTime.Now //our received time
                                                             );

            // Null and empty arrays both mean no extras; the five fixed fields are always sent.
            if (optional_parameters != null && optional_parameters.Length > 0)
            {
                //Build the optional parameters themselves
                for (int i = 0; i < optional_parameters.Length; i++)
                {
                    txt += "," + optional_parameters[i].SurroundWithQuotes("\"");
                }
            }
            // Closes the '[keyword(' frame; replies are matched against a '[keyword_…(' prefix and
            // a ')]' ending.
            txt += ")]";

            //Communicate the command and then waits for a response (blocking call up to internally enforced timeout)
            if (Communicate(txt, ref received_text))
            {
                //Got a response - look for 'ok' or 'fail' in the response string

                received_text = received_text.Trim(); //remove line feeds, spaces, carriage returns

                // The prefix carries the keyword, so a reply meant for another command matches
                // neither branch and yields false.
                string ok_text = string.Format("[{0}_ok(", command_keyword); //i.e '[grab_ok(' + parameters_sent_by_the_server  + ')]'

                string fail_text = string.Format("[{0}_fail(", command_keyword);//i.e '[grab_fail(' + error_reason_and_parameters_sent_by_the_server + ')]

                // Together with the prefix test this keeps the Substring length at zero or more: a
                // prefix ending in '(' plus ')]' is the shortest match.
                if (received_text.EndsWith(")]"))//We got something back
                {
                    if (received_text.StartsWith(ok_text))
                    {
                        //Command Executed By Server Successfully 

                        string params_sent_by_server = received_text.Substring(ok_text.Length, received_text.Length - (ok_text.Length + 2));//Subtract 2 characters to remove the ')]'
                        // For '[grab_ok("x")]', 14 characters with a 9-character prefix,
                        // Substring(9, 3) keeps the quoted x.
                        command_parameters = params_sent_by_server.SplitExtended(",", true, -1, StringComparison.CurrentCulture, '"');
                        command_succeeded = true;
                        return true;
                    }
                    else
                        if (received_text.StartsWith(fail_text))
                    {
                        //Command Did Not Execute Successfully on the Server

                        string params_sent_by_server = received_text.Substring(fail_text.Length, received_text.Length - (fail_text.Length + 2));//Subtract 2 characters to remove the ')]'
                        // A fail reply still returns true with command_succeeded false, so the
                        // server's parameters reach CommandParameters while the caller sees
                        // failure.
                        command_parameters = params_sent_by_server.SplitExtended(",", true, -1, StringComparison.CurrentCulture, '"');

                        // Replaces the empty ErrorDescription Communicate set on receipt; with no
                        // parameters it stays empty.
                        if (command_parameters != null && command_parameters.Length > 0)
                        {
                            //Grab first parameter (often the reason that it failed, e.g. 'time over excedes licnse')- will be set to the ErrorDescription property (which client will read after)
                            ErrorDescription = command_parameters[0]; 
                        }


                        //Return this as successful return type so client can work with it

                        return true;
                    }
                }
            }

            //Dam. Something didnt work...
            return false;
        }

        ///  BasicCommand
        //
        //  This is a simple wrapper to the SendCommand which makes handling a basic command a bit easier
        //   (As this method handles the 'default' command parameter setting and processing of the result
        //   into something a client can work easily with)
        //
        private bool SendBasicCommand(string command_keyword, string[] optional_parameters) 
        {
            string received_text = "";
            bool command_succeeded = false;

            try
            {
                string[] received_parameters = new string[] { };
                // Cleared per call so text from an earlier command cannot linger; later steps
                // overwrite it on error.
                ErrorDescription = "";

                //Send the basic command and retrieve the params that were sent back..
                if (SendCommand(command_keyword, optional_parameters, ref received_text, ref command_succeeded,
                    ref received_parameters))
                    CommandParameters = received_parameters; //This will be the parameters that the server sent back, which can be different than what we sent..
                else
                    CommandParameters = new string[] { };  //Nothing has been returned ie timeout while waiting for reply from server
            }
            catch (Exception e)
            {
                // On this path the return is false and CommandParameters keeps its value from the
                // previous command.
                ErrorDescription = "Command Error: " + e.Message;
            }

            //Remember what the received text was
            ReceivedText = received_text;

            //This bool states whether the command executed successfully on the server
            return command_succeeded;
        }

        //Launcher Commands: ==================================================================

        //Note: After executing each command, the client should read the 'CommandParameters', 'ReceivedText' 
        //      and 'ErrorDescription' properties

        public bool GrabLicense(string network_key) //i.e 'streamscanpro,classicportrait'
        {
            // The key is sent as one extra field after the five fixed ones.
            return SendBasicCommand("grab", new[] { network_key });
        }
        
        public bool HeartBeat()
        {
            return SendBasicCommand("heartbeat", null);
        }

        public bool ReleaseLicense()
        {
            return SendBasicCommand("release", null);

        }

        public bool GetServerInfo()
        {
            return SendBasicCommand("serverinfo", null);
        }

        public bool GetFile() //Reads the authority file from the server
        {
            return SendBasicCommand("getfile", null);
        }

        public bool GetConnectedClients() //Lists the other users connected and what license they have grabbed
        {
            return SendBasicCommand("listclients", null);
        }

        //  Communication Stuff
        //
        //  Sends to the NetLicense Server with a connectionless TCP sockets call
        //  that internally creates a TCP client socket and connects it.
        //  (Note: This sends and then *waits* for a supplied timeout. Blocking calls always suck?
        //         However the NetLicense stuff works on a request-response type system - so this
        //         seemsd the fastest way to attack it, and will remain a responsive method)
        //
        private bool Communicate(string send_text, ref string received_text)
        {
            bool result = false;
            try
            {
                if (_textTcpSocket.Connect()) 
                {
                    _textTcpSocket.Send(send_text); //Sends to server...

                    // False means no reply within 2500 ms; the message below then reports a
                    // timeout.
                    result = _textTcpSocket.PollReceive(ref received_text, 2500); //Wait for response (2.5seonds in ms)

                    if (result == true)
                        ErrorDescription = ""; //No error
                    else
                        ErrorDescription = string.Format("Timeout waiting to contact the server '{0}'", _serverIpOrHostname);
                }
                else
                    ErrorDescription = _textTcpSocket.ErrorDescription; //Return the error from this call (what ever it was...)

                // Also covers the connect-failure path, so callers never parse partial text.
                if (result == false) received_text = ""; //Keep clean
            }
            catch (Exception e)
            {
                ErrorDescription = "Communication Error: " + e.Message;
            }

            //Cleanup the TCP sockets now as we are suing connectionless version where we dont know when connection ends..
            try
            {
                // Every command opens and closes its own connection; failures while closing are
                // ignored.
                _textTcpSocket.CloseAndDestroy();

            }
            catch(Exception) { }
            finally
            {
                // Runs even if closing threw, rebuilding from the stored endpoint so the next
                // command gets an unused client.
                _textTcpSocket = new BlockingTextTcpSocketClient(_textTcpSocket.ServerEndPoint);
            }

            return result;
        }

    }
}
