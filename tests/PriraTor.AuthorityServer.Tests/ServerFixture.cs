/*
 * Starts the real authority server in-process on a throwaway data folder and two loopback ports,
 * then gives tests helpers to call its HTTP API, parse JSON replies and query its SQLite files
 * directly. The constructor writes a config file listing two users before the first Start, so the
 * settings load from it. Start, Restart, Stop and Dispose all work on the one _host field and set
 * the static ServerSettings.ServerDataPath. Test parallelization is off for the assembly, and the
 * "Server" collection makes every test class in it share a single fixture instance.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PriraTor.AuthorityServer;
using SolsaVan;
using SolsaVan.Settings;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PriraTor.AuthorityServer.Tests
{
    /// <summary>
    /// The real server, started as Program starts it, on a temporary data folder and free loopback ports.
    /// Users: ann (Admin) and bob (User), both with the password "secret".
    /// </summary>
    public class ServerFixture : IDisposable
    {
        /// <summary>
        /// Shared by both users; the config's [Users] section stores an HMAC of it, not the text.
        /// </summary>
        public const string PASSWORD = "secret";

        public string DataPath { get; }
        public int WebPort { get; }
        public int LicensePort { get; }
        public ServerSettings Settings { get; private set; }
        public IServiceProvider Services => _host.Services;
        private IWebHost _host;

        public ServerFixture()
        {
            // A fresh GUID name per fixture, so earlier runs' databases never leak in.
            DataPath = Path.Combine(Path.GetTempPath(), "AuthorityServerTests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(DataPath);
            // Both ports are picked before the config is written, because the config carries them.
            WebPort = FreePort();
            LicensePort = FreePort();
            string hash = CommonFunctions.CalculateHmacHash(PASSWORD, "PriraTor Authority Server");
            // The hour-long initial timer period goes into the config; TimedActionTests run the
            // timer callback themselves through reflection.
            File.WriteAllText(Path.Combine(DataPath, ServerSettings.CONFIG_FILE_NAME),
                              $"[Server]\nWebServerHostname=localhost\nWebServerPort={WebPort}\nLicenseServerPort={LicensePort}\nTimerInitialPeriodSeconds=3600\n[Users]\nann={hash}\nbob={hash}\n");
            ServerSettings.ServerDataPath = DataPath;
            Start();
            // Runs after Start, once the server has created Authority.db and its Users table; only
            // bob's role is changed.
            Sql("UPDATE Users SET Role = 'User' WHERE Username = 'bob'");
        }

        public void Start()
        {
            ServerSettings.ServerDataPath = DataPath;
            // The constructor reads from the static data path, so that path is set on the line
            // above first.
            Settings = new ServerSettings();
            // A nonzero result fails the fixture before any host is built.
            Assert.Equal(0, Settings.CreateServerDirectories());
            _host = Program.BuildWebHost(new string[0], Settings);
            _host.Start();
        }

        public void Restart()
        {
            Stop();
            Start();
        }

        private void Stop()
        {
            // Waits synchronously for shutdown before disposing the host.
            _host.StopAsync().Wait();
            _host.Dispose();
            System.Threading.Thread.Sleep(500); // the license server thread closes its port
        }

        /// <summary>
        /// Without a user the client is anonymous; with one it logs in using the shared password
        /// and sends the returned "token" as a Bearer header. Each call builds a new client and
        /// performs a new login.
        /// </summary>
        public HttpClient Client(string user = null)
        {
            var client = new HttpClient { BaseAddress = new Uri($"http://localhost:{WebPort}/") };
            if (user != null)
            {
                var response = client.PostAsync("api/v1/users/login", Json(new { username = user, password = PASSWORD })).Result;
                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", (string)Read(response)["token"]);
            }
            return client;
        }

        public static StringContent Json(object body)
        {
            return new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
        }

        public static JToken Read(HttpResponseMessage response)
        {
            return JToken.Parse(response.Content.ReadAsStringAsync().Result);
        }

        /// <summary>
        /// Opens its own connection to the file the running server uses and returns ExecuteScalar's
        /// value: the first column of the first row, which for a SQLite COUNT is a long (so tests
        /// compare against 0L).
        /// </summary>
        public object Sql(string sql, string database = "Authority.db")
        {
            using (var connection = new SqliteConnection("Data Source=" + Path.Combine(DataPath, database)))
            {
                connection.Open();
                using (var cmd = connection.CreateCommand())
                {
                    cmd.CommandText = sql;
                    return cmd.ExecuteScalar();
                }
            }
        }

        private static int FreePort()
        {
            // Port 0 lets the OS choose a free port; the listener is stopped at once so the server
            // can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            Stop();
            // An IOException is swallowed, so a folder whose files are still held stays behind.
            try { Directory.Delete(DataPath, true); } catch (IOException) { }
        }
    }

    /// <summary>
    /// xUnit creates one ServerFixture for every class marked [Collection("Server")] and disposes
    /// it after the last of them.
    /// </summary>
    [CollectionDefinition("Server")]
    public class ServerCollection : ICollectionFixture<ServerFixture>
    {
    }
}
