/*
 * Runs a polling TCP text server for license clients on the configured port. StartListening blocks
 * until StopListening clears the flag. Each pass accepts pending connections, reads any message
 * waiting from each client, parses a bracketed command with comma-separated client details and
 * parameters, and dispatches it to LicensePoolManager. Replies take the form [name_ok(text)] or
 * [name_fail(text)]. Each pass then removes stale clients and sleeps 100 ms. When the loop ends,
 * the socket server is disconnected and all pool clients are cleared.
 */
using PriraTor.AuthorityServer.Contracts;
using PriraTor.AuthorityServer.Contracts.Models;
using PriraTor.AuthorityServer.Licensing;
using PriraTor.Primitives.Extensions;
using SolsaVan.Licensing;
using SolsaVan.Net;
using SolsaVan.Settings;
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Sockets;
using System.Threading;

namespace SolsaVan.Licensing
{
    public class LicenseServer
    {
        #region enums 

        /// <summary>
        /// The order must match COMMAND_NAMES, because the index of a matched name is cast to this
        /// enum; e.g. "marco" at index 7 maps to Test.
        /// </summary>
        internal enum ServerCommands
        {
            Grab,
            Heartbeat,
            Release,
            ServerInfo,
            GetFile,
            ListClients,
            SetCount,
            Test,
        }
        #endregion

        private static NLog.ILogger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Matched without regard to case. "setcount" has a slot here but no case in the dispatch,
        /// so it falls to default and replies ok with empty text.
        /// </summary>
        internal static string[] COMMAND_NAMES = new string[] { "grab", "heartbeat", "release", "serverinfo", "getfile", "listclients", "setcount", "marco" };

        private NonBlockingTextTcpSocketServer _textTcpServer;
        /// <summary>
        /// Checked at the top of each pass and before the sleep, so clearing it ends the loop after
        /// the current pass.
        /// </summary>
        private bool _keepListening = false;

        private ServerSettings _serverSettings = null;
        private LicensePoolManager _licenseManager;

        public LicenseServer(ServerSettings settings, LicensePoolManager manager)
        {
            _serverSettings = settings;
            _licenseManager = manager;
        }

        public void StartListening()
        {
            try
            {
                bool valid = false;
                ServerCommands command_number = ServerCommands.Grab;
                string received_text = "";

                //Create a non-blocking text tcp socket server
                _textTcpServer = new NonBlockingTextTcpSocketServer("", _serverSettings.LicenseServerPort);
                _textTcpServer.Listen(32);
                _keepListening = true;
                
                _logger.Info("License server now listening on port {0}", _serverSettings.LicenseServerPort);

                while (_keepListening)
                {
                    try
                    {
                        // Accepting is repeated until ConnectPendingClients returns -1, before any
                        // client messages are read.
                        int newlyConnected = _textTcpServer.ConnectPendingClients();
                        while (newlyConnected > -1)
                        {
                            newlyConnected = _textTcpServer.ConnectPendingClients();
                        }

                        for (int clientIndex = 0; clientIndex < _textTcpServer.ClientCount; clientIndex++)
                        {
                            // A poll that reports a receive but yields empty text is treated as
                            // the client closing, and that client is disconnected.
                            if (_textTcpServer.Client(clientIndex).PollReceive(ref received_text, 0))
                            {
                                if (received_text.Length > 0)
                                {
                                    valid = false;

                                    // The command should start with a [ and end with a ]
                                    string command = ExtractCommandName(received_text);

                                    for (int i = 0; i < COMMAND_NAMES.Length && !valid; i++)
                                    {
                                        valid = command.Equals(COMMAND_NAMES[i], StringComparison.InvariantCultureIgnoreCase);
                                        if (valid)
                                            command_number = (ServerCommands) i;
                                    }

                                    // Prepare to deal with the client
                                    bool command_success = false;
                                    string send_text = "";
                                    // continue unless the request looks bad
                                    if (valid)
                                    {

                                        // Find the identifying details of this client
                                        ClientDetails client_details = TcpMessage.ReadClientDetails(received_text.Substring(command.Length + 2, received_text.Length - (command.Length + 4)));

                                        string[] optional_parameters = GetOptionalParameters(received_text.Substring(command.Length + 2, received_text.Length - (command.Length + 4)), client_details);
                                        // A stored client with the same ID replaces the parsed
                                        // details, so the stamp and the dispatch below act on the
                                        // object the pool data already holds.
                                        ClientDetails stored_client = _licenseManager.FindClientFromID(client_details.ID);
                                        bool already_connected = (stored_client != null);
                                        if (already_connected)
                                            client_details = stored_client;

                                        // update the client's license usage date
                                        client_details.LastCheck = DateTimeOffset.UtcNow;

                                        

                                        // Success defaults to true here; a failing Grab,
                                        // Heartbeat, Release or GetFile sets it false. Unknown
                                        // commands keep the false set above.
                                        command_success = true;
                                        switch (command_number)
                                        {
                                            case ServerCommands.Grab:
                                                send_text = _licenseManager.GrabLicense(already_connected, optional_parameters, client_details, ref command_success);
                                                break;

                                            case ServerCommands.Heartbeat:
                                                if (already_connected)
                                                {
                                                    _logger.Info("Heartbeat message successful for client {0}", client_details.ID);
                                                    send_text = TcpMessage.WriteClientDetails(client_details);
                                                }
                                                else
                                                {
                                                    _logger.Warn("Heartbeat message failed for client {0}", client_details.ID);
                                                    send_text = "Not Connected";
                                                    command_success = false;
                                                }
                                                break;

                                            case ServerCommands.Release:
                                                if (already_connected)
                                                {
                                                    send_text = TcpMessage.WriteClientDetails(client_details);
                                                    // The reply is serialised before the disconnect, so
                                                    // it carries the details the client had while
                                                    // connected.
                                                    _licenseManager.DisconnectClient(client_details);
                                                }
                                                else
                                                {
                                                    send_text = "Not Connected";
                                                    command_success = false;
                                                }
                                                break;

                                            case ServerCommands.ServerInfo:
                                                send_text = GetServerInfo();
                                                break;

                                            case ServerCommands.GetFile:
                                                (LicenseKey license_key, string error_text) = _licenseManager.GetFile(client_details, already_connected);
                                                // On failure, the error text is sent in place of a
                                                // serialised key.
                                                send_text = license_key == null ? error_text : TcpMessage.WriteLicenseKey(license_key);
                                                command_success = license_key != null;
                                                break;

                                            case ServerCommands.ListClients:
                                                send_text = _licenseManager.GetClientList();
                                                break;

                                            case ServerCommands.Test:
                                                send_text = "polo";
                                                break;

                                            default:
                                                break;
                                        }
                                    }
                                    else
                                    {
                                        send_text = "Unknown Command";
                                    }

                                    string send_success = "";
                                    if (command_success)
                                        send_success = "ok";
                                    else
                                        send_success = "fail";

                                    // The name is echoed as the client sent it, keeping its
                                    // casing; e.g. a test request gets [marco_ok(polo)].
                                    _textTcpServer.Client(clientIndex).Send("[" + command + "_" + send_success + "(" + send_text + ")]");
                                    _logger.Debug("{0}: {1}", clientIndex, received_text);
                                    _logger.Debug("{0}: {1}", clientIndex, "[" + command + "_" + send_success + "(" + send_text + ")]");
                                }
                                else
                                {
                                    _textTcpServer.DisconnectClient(clientIndex);
                                    _logger.Info("Client {0} disconnected.", clientIndex);
                                }
                            }
                        }

                        // Remove clients that have not checked in lately
                        _licenseManager.KillZombieClients();

                        //Sleep a little to keep CPU usage down
                        if (_keepListening)
                            Thread.Sleep(new TimeSpan(0, 0, 0, 0, 100));
                    }
                    catch (Exception e)
                    {
                        // Errors in one pass are logged and the loop carries on with the next
                        // pass, skipping that pass's sleep.
                        _logger.Error(e, e.Message);
                    }
                }

                // Reached only after StopListening clears the flag. It closes the sockets and then
                // clears every pool's clients.
                _textTcpServer.Disconnect();
                _licenseManager.Shutdown();
            }
            catch (Exception e)
            {
                _logger.Error(e, e.Message);
            }
        }

        /// <summary>
        /// Returns the text between the opening bracket and the first '('. For example,
        /// [heartbeat(x)] gives heartbeat, and [abc] gives an empty string.
        /// </summary>
        private string ExtractCommandName(string command_text)
        {
            string command = "";
            if (command_text.StartsWith("[") && command_text.EndsWith("]"))
            {
                int pos = command_text.IndexOf('(');
                if (pos > -1)
                    command = command_text.Substring(1, pos - 1);
            }

            return command;
        }

        /// <summary>
        /// Builds a leading "Server Info" item followed by quoted "Key: Value" items joined by
        /// commas, such as "Server Info","License server port: 1234".
        /// </summary>
        private string GetServerInfo()
        {
            Dictionary<string, string> pairs = new Dictionary<string, string>
            {
                { "Server Name", CommonFunctions.GetServerNameWithDomain() },
                { "Server data path", ServerSettings.ServerDataPath },
                { "Pool data path", _serverSettings.PoolDataPath },
                { "Log file", _serverSettings.LogFilePath },
                { "License server port", _serverSettings.LicenseServerPort.ToString() },
                { "Web server scheme", _serverSettings.WebServerScheme },
                { "Web server port", _serverSettings.WebServerPort.ToString() }
            };

            return "\"Server Info\"," + string.Join(",", pairs.Select(kvp => "\"" + kvp.Key + ": " + kvp.Value + "\""));
        }

        /// <summary>
        /// Splits the body on commas with SplitExtended and drops the first
        /// CLIENT_DETAILS_FIELD_COUNT fields, which hold the client details. If that count is 5 and
        /// the body has 6 fields, one parameter is returned. A body with no more fields than that
        /// gives an empty array.
        /// </summary>
        private string[] GetOptionalParameters(string parameter_string, ClientDetails client_details)
        {
            int skip_first = TcpMessage.CLIENT_DETAILS_FIELD_COUNT;

            string[] parameters = parameter_string.SplitExtended(",", true, -1, StringComparison.CurrentCulture, '"');
            string[] return_parameters = new string[Math.Max(0, parameters.Length - skip_first)];
            int number = 0;
            for (int i = skip_first; i < parameters.Length; i++)
            {
                return_parameters[number] = parameters[i];
                number++;
            }

            return return_parameters;
        }

        /// <summary>
        /// Only clears the flag. Shutdown itself runs at the end of StartListening after the
        /// current pass finishes.
        /// </summary>
        public void StopListening()
        {
            _keepListening = false;
        }
        
    }
}
