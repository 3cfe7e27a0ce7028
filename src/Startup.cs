/*
 * Sets up the ASP.NET Core host: ConfigureServices registers settings, per-request SQLite stores,
 * timer actions, JWT bearer authentication and MVC with camel-case, NodaTime-aware JSON. Configure
 * then builds the request pipeline and runs startup work on services that ConfigureServices must
 * already have registered. One ServerSettings instance, created in the constructor, is shared by
 * both phases and by every factory that reads connection strings or paths. ConfigureKestrel is
 * static and separate: it takes its own settings to bind listeners and, when enabled, an HTTPS
 * certificate.
 */
using System;
using System.Linq;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Threading;
using SolsaVan.Database;
using SolsaVan.Licensing;

using PriraTor.AuthorityServer.LineItems.EntityFramework;
using PriraTor.AuthorityServer.Middleware;

using SolsaVan.Settings;

using System.Text;
using System.Security.Cryptography.X509Certificates;
using System.Security.Authentication;
using PriraTor.AuthorityServer.ConfigurationClasses;
using PriraTor.AuthorityServer.LineItems;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.AspNetCore.Server.Kestrel.Https;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Tokens;
using NLog;
using Quartz;
using SolsaVan.Services;
using SolsaVan.ResourceLocks;
using SolsaVan.IDCounters;
using SolsaVan.Filters;
using SolsaVan.Throughput;
using PriraTor.AuthorityServer.Database;
using PriraTor.AuthorityServer.Services;
using SolsaVan;
using SolsaVan.ConfigProfiles;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using NodaTime;
using NodaTime.Serialization.JsonNet;



namespace PriraTor.AuthorityServer
{
    public class Startup
    {
        /// <summary>
        /// Static, so both the instance methods and the static ConfigureKestrel can log through it.
        /// </summary>
        private static NLog.ILogger _logger = LogManager.GetCurrentClassLogger();
        

        /// <summary>
        /// Created once in the constructor and registered as a singleton, so the pipeline code and
        /// every service resolving ServerSettings see the same object.
        /// </summary>
        private ServerSettings Settings { get; }

        private IConfiguration Configuration { get; }


        public Startup(IHostingEnvironment env, IConfiguration configuration)
        {

            this.Settings = new ServerSettings();
            
            // Fails fast on null, because ConfigureServices reads the authentication section from
            // this configuration.
            this.Configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
            
        }



        public void Configure(IApplicationBuilder app, IServiceProvider provider, IApplicationLifetime appLifetime)
        {
            _logger.Debug($"Beginning Web API configuration");

            Settings.LogSettings();

            // Added first so that it wraps every middleware registered after it.
            app.UseMiddleware<ErrorHandlingMiddleware>();
            // UseDefaultFiles only rewrites a directory request to its default document, so it
            // must come before UseStaticFiles, which serves the file.
            app.UseDefaultFiles();
            // With "no-cache", clients may store these files but must revalidate them on each use.
            app.UseStaticFiles(new StaticFileOptions
                               {
                                   OnPrepareResponse =
                                       ctx => ctx.Context.Response.Headers.Append("Cache-Control", "public, no-cache")
                               });

            // Migrations run during pipeline setup, before any request is handled; an exception
            // here propagates out of Configure.
            provider.GetService<DbMigrator>().DoMigrations();

            // Resolving the singleton here creates it at startup instead of on first use.
            provider.GetService<BackupService>().ConfigureQuartz();

            // The profile root passed here is the same folder that is served under /profiles
            // below.
            provider.GetService<ConfigProfileManager>().Initialise(Settings.UseConfigProfiles, Settings.ConfigProfileRoot, Settings.ConfigProfileRefreshInterval);

            // Unknown extensions are sent as application/octet-stream instead of getting a 404,
            // and requests for folders return a directory listing.
            app.UseFileServer(new FileServerOptions()
                              {
                                  FileProvider = new PhysicalFileProvider(provider.GetService<ServerSettings>().ConfigProfileRoot),
                                  EnableDefaultFiles = false, //default
                                  EnableDirectoryBrowsing = true,
                                  RequestPath = new PathString("/profiles"),
                                  StaticFileOptions = { ServeUnknownFileTypes = true, DefaultContentType = "application/octet-stream" }
                              });

            LicenseServer licenseServer = provider.GetService<LicenseServer>();
            // Resolved only for its side effect: the singleton is constructed now, and the
            // returned instance is discarded.
            provider.GetService<TimerManager>();

            app.UseAuthentication();

            // The license server runs only when no tenant id is set; the same condition decides
            // whether the tenant filter is added in ConfigureServices.
            if (String.IsNullOrEmpty(Settings.TenantId))
            {
                // StartListening runs on its own named thread, so the ApplicationStarted callback
                // returns at once.
                appLifetime.ApplicationStarted.Register(() => { new Thread(licenseServer.StartListening) { Name = "LicenseServer" }.Start(); });
                appLifetime.ApplicationStopped.Register(() => licenseServer.StopListening());
            }

            // LineItemsDbContext is scoped, so a temporary scope is needed to resolve it outside a
            // request; disposing the scope disposes the context.
            using (var scope = app.ApplicationServices.GetService<IServiceScopeFactory>().CreateScope())
            {
                var context = scope.ServiceProvider.GetRequiredService<LineItemsDbContext>();
                // Applies any pending EF Core migrations and creates the database if it does not
                // exist.
                context.Database.Migrate();
            }

            // Placed last so that all earlier middleware sees requests first; the default route is
            // {controller=Home}/{action=Index}/{id?}.
            app.UseMvcWithDefaultRoute();

            _logger.Debug($"Finished Web API configuration");
            
        }

        // This method gets called by the runtime. Use this method to add services to the container.
        public void ConfigureServices(IServiceCollection services)
        {
            
            // Registers the existing instance, so the container and Startup share one object.
            services.AddSingleton(Settings);
            services.AddSingleton<UserSettings>();
            // Each store is scoped, which gives one instance per request, built from the shared
            // settings.
            services.AddScoped<SqliteAuthorityDB>((provider) => new SqliteAuthorityDB(provider.GetService<ServerSettings>()));
            services.AddScoped<SqliteTablesDB>((provider) => new SqliteTablesDB(provider.GetService<ServerSettings>().TablesConnectionString));
            services.AddScoped<SqliteBackupsDB>((provider) => new SqliteBackupsDB(provider.GetService<ServerSettings>().BackupsConnectionString));
            // The users store and the user settings store use the same DatabaseConnectionString.
            services.AddScoped<SqliteUsersDB>((provider) => new SqliteUsersDB(provider.GetService<ServerSettings>().DatabaseConnectionString));
            services.AddScoped<SqliteUserSettingsDB>((provider) => new SqliteUserSettingsDB(provider.GetService<ServerSettings>().DatabaseConnectionString));
            // The audit store also receives the ILicensingDB resolved in the same scope.
            services.AddScoped<SqliteAuditDB>((provider) => new SqliteAuditDB(provider.GetService<ServerSettings>().AuditConnectionString, provider.GetService<ILicensingDB>()));
            
            services.AddSingleton<LicensePoolManager>();
            // The factory passes the licensing and audit stores, the pool data file path and the
            // licensing switch from settings.
            services.AddSingleton<LicensePoolManager>((provider) => new LicensePoolManager(provider.GetService<ILicensingDB>(),
                                                                                           provider.GetService<IAuditDB>(),
                                                                                           provider.GetService<ServerSettings>().PoolDataFilePath,
                                                                                           provider.GetService<ServerSettings>().UseLicensing));
            services.AddSingleton<ConfigProfileManager>();
            services.AddSingleton<BackupService>();

            
            services.AddSingleton<TimerManager>();
            services.AddScoped<ThroughputManager>();
            services.AddScoped<TimedResetIDCounterManager>();
            services.AddSingleton<DbMigrator>();
            services.AddSingleton<LicenseServer>();
            // Resolving IEnumerable<ITimerAction> yields all four of these registrations, in this
            // order.
            services.AddScoped<ITimerAction, IDCountersTimerAction>();
            services.AddScoped<ITimerAction, ResourceLockTimerAction>();
            services.AddScoped<ITimerAction, ThroughputMonthlyReport>();
            services.AddScoped<ITimerAction, ThroughputQuotaAlert>();

            services.AddCors();
            
            // Each interface has its own factory, so within one scope IThroughputDB, ILicensingDB
            // and the others resolve to separate SqliteAuthorityDB instances.
            services.AddScoped<IThroughputDB>((provider) => new SqliteAuthorityDB(provider.GetService<ServerSettings>()));
            services.AddScoped<ILicensingDB>((provider) => new SqliteAuthorityDB(provider.GetService<ServerSettings>()));
            services.AddScoped<IBackupsDB>((provider) => new SqliteBackupsDB(provider.GetService<ServerSettings>().BackupsConnectionString));
            services.AddScoped<IAuditDB>((provider) => new SqliteAuditDB(provider.GetService<ServerSettings>().AuditConnectionString, provider.GetService<ILicensingDB>()));
            services.AddScoped<IResourceLockDB>((provider) => new SqliteAuthorityDB(provider.GetService<ServerSettings>()));
            services.AddScoped<ICountersDB>((provider) => new SqliteAuthorityDB(provider.GetService<ServerSettings>()));
            services.AddScoped<ITimedResetCountersDB>((provider) => new SqliteAuthorityDB(provider.GetService<ServerSettings>()));
            // Both timer periods are taken from settings in seconds.
            services.AddSingleton<TimerManagerConfiguration>((provider) => new TimerManagerConfiguration(provider.GetService<ServerSettings>().TimerPeriodSeconds, provider.GetService<ServerSettings>().TimerInitialPeriodSeconds));


            // Binds the "authentication" section; the same object is registered here and read by
            // the JWT options below.
            var auth_settings = Configuration.GetSection("authentication").Get<AuthenticationSettings>();
            services.AddSingleton(auth_settings);


            services.AddScoped((provider) => new LineItemsDbContext(provider.GetService<ServerSettings>().LineItemsDatabasePath, provider.GetService<ILoggerFactory>()));
            // Raises the multipart body limit to 4,000,000,000 bytes (about 3.7 GiB), up from the
            // default of 134,217,728.
            services.Configure<FormOptions>(options => { options.MultipartBodyLengthLimit = 4000000000; });
            services.AddScoped<ILineItemsRepository, LineItemsRepository>();

            // "Bearer" becomes the default authentication scheme.
            services.AddAuthentication("Bearer")
                    .AddJwtBearer(options =>
                                  {
                                      options.RequireHttpsMetadata = false;
                                      // Keeps the raw token in the authentication properties after
                                      // it has been validated.
                                      options.SaveToken = true;
                                      // A token must carry an issuer and an audience that both
                                      // equal auth_settings.Issuer, and must be signed with the
                                      // UTF-8 bytes of auth_settings.Key.
                                      options.TokenValidationParameters = new TokenValidationParameters
                                                                          {
                                                                              ValidIssuer = auth_settings.Issuer,
                                                                              ValidAudience = auth_settings.Issuer,
                                                                              IssuerSigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(auth_settings.Key))
                                                                          };
                                  });
            

            // AddMvcCore registers only the MVC core, so authorization and the JSON formatters are
            // added explicitly in the chain below.
            services.AddMvcCore(options =>
                                {
                                    // Added by type, so MVC creates the filter instance itself.
                                    options.Filters.Add(typeof(NoCacheHeaderFilter)); //regulare addition
                                    
                                    if (!(String.IsNullOrEmpty(Settings.TenantId)))
                                    {
                                        // The filter instance is built with the configured tenant
                                        // id.
                                        options.Filters.Add(new TenantIdHeaderFilter.CheckTenantIdHeader(Settings.TenantId));
                                        _logger.Debug("Adding tenant authorisation filter to pipeline. Tenant id = " + Settings.TenantId);
                                    }
                                    
                                    if (Settings.WebServerUseHttps)
                                    {
                                        // RequireHttpsAttribute redirects HTTP GET requests to
                                        // this port and rejects other HTTP methods with 403.
                                        options.SslPort = Settings.WebServerPort;
                                        options.Filters.Add(new RequireHttpsAttribute());
                                    }
                                })
                    .AddAuthorization()
                    .AddJsonFormatters(json_settings =>
                                       {
                                           json_settings.Formatting = Formatting.None;
                                           // Serialises property names in camelCase, e.g.
                                           // LineItemId becomes lineItemId.
                                           json_settings.ContractResolver = new CamelCasePropertyNamesContractResolver();
                                           // Lets NodaTime types be read and written as JSON,
                                           // resolving time zones from the TZDB provider.
                                           json_settings.ConfigureForNodaTime(DateTimeZoneProviders.Tzdb);
                                       })
                    .AddApplicationPart(typeof(LineItemsController).Assembly);
        }

        /// <summary>
        /// Binds Kestrel on WebServerPort, either to both loopback addresses or to every IPv4 and
        /// IPv6 address, and turns on HTTPS for each listener when it is enabled.
        /// </summary>
        public static void ConfigureKestrel(KestrelServerOptions options, ServerSettings server_settings)
        {
            // Stays null when HTTPS is off; it is read only inside the HTTPS branch of
            // AddListener.
            X509Certificate2 certificate = null;

            if (server_settings.WebServerUseHttps)
            {
                // The certificate name is resolved relative to the static CertificateFolderPath.
                var certificate_path = Path.Combine(ServerSettings.CertificateFolderPath, server_settings.SslCertificateName);
                _logger.Log(NLog.LogLevel.Info, $"Loading SSL Certificate from file '{certificate_path}'");
                    // The key flags place the private key in the machine key store and keep it
                    // persisted there.
                    certificate = new X509Certificate2(certificate_path,
                                                       server_settings.SslCertificatePassword,
                                                       X509KeyStorageFlags.MachineKeySet |
                                                       X509KeyStorageFlags.PersistKeySet);
            }

            // Lowercased so that "LocalHost" also matches; any other value, including a specific
            // host name, binds to all interfaces.
            var hostname = server_settings.WebServerHostname.ToLowerInvariant();
            
            if (hostname == "localhost")
            {
                AddListener(IPAddress.Loopback);
                AddListener(IPAddress.IPv6Loopback);
            }
            else
            {
                AddListener(IPAddress.Any);
                AddListener(IPAddress.IPv6Any);
            }

            // Local function that captures options, server_settings and certificate, so the two
            // calls above differ only in the address.
            void AddListener(IPAddress address)
            {
                _logger.Log(NLog.LogLevel.Info, $"Adding listener for address: {address}:{server_settings.WebServerPort}");

                options.Listen(address, server_settings.WebServerPort, listen_options =>
                {
                    if (server_settings.WebServerUseHttps)
                    {
                        // Each listener uses the same certificate object.
                        listen_options.UseHttps(new HttpsConnectionAdapterOptions
                                                {
                                                    ServerCertificate = certificate,
                                                    SslProtocols = SslProtocols.Tls11 | SslProtocols.Tls12,
                                                });
                    }
                });
            }
        }
    }

  
}
