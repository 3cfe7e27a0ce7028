/*
 * Starts the server: it prepares directories, sets up NLog console and file logging, then builds
 * and runs the ASP.NET Core web host until it stops. A single ServerSettings instance feeds both
 * the logging setup and the Kestrel options. The value Main returns becomes the process exit code.
 */
using System;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Hosting;
using NLog;
using NLog.Config;
using NLog.Targets;
using SolsaVan.Settings;

namespace PriraTor.AuthorityServer
{
    public class Program
    {
        public static int Main(string[] args)
        {
            var settings = new ServerSettings();

            // A nonzero result from directory creation becomes the exit code at once, before
            // logging exists, so that failure never reaches the log files.
            int result = settings.CreateServerDirectories();
            if (result != 0)
            {
                return result;
            }

            // Logging is configured before the try block, so an exception here, such as an unknown
            // level name passed to LogLevel.FromString, leaves Main without the fatal log entry or
            // LogManager.Shutdown.
            ConfigureLogging(settings);

            try
            {
                BuildWebHost(args, settings).Run();
                return 0;
            }
            catch (Exception ex)
            {
                LogManager.GetCurrentClassLogger().Fatal(ex, "The server stopped on an error");
                return 1;
            }
            finally
            {
                // Flushes and closes NLog targets whether the host ended normally or with an
                // error.
                LogManager.Shutdown();
            }
        }

        public static IWebHost BuildWebHost(string[] args, ServerSettings settings)
        {
            return WebHost.CreateDefaultBuilder(args)
                          .UseContentRoot(StartupContext.ApplicationPath)
                          .UseWebRoot(StartupContext.WebRootPath)
                          .UseKestrel(options => Startup.ConfigureKestrel(options, settings))
                          .UseStartup<Startup>()
                          .Build();
        }

        public static void ConfigureLogging(ServerSettings settings)
        {
            var config = new LoggingConfiguration();

            var console_target = new ConsoleTarget("console") { Layout = settings.ConsoleLogLayout };
            config.AddRule(NLog.LogLevel.FromString(settings.ConsoleLogLevel), NLog.LogLevel.Fatal, console_target);

            // With RotateLogFiles off, time and size archiving are disabled (None and -1) and
            // startup archiving is off, while MaxArchiveFiles still applies; ArchiveEvery is cast
            // straight to FileArchivePeriod, so it has to follow that enum's numbering.
            var file_target = new FileTarget("file")
            {
                FileName = settings.LogFilePath,
                Layout = settings.FileLogLayout,
                ArchiveFileName = System.IO.Path.Combine(settings.LogFolderPath, settings.ArchivedLogFileName),
                ArchiveNumbering = ArchiveNumberingMode.Sequence,
                ArchiveOldFileOnStartup = settings.RotateLogFiles && settings.ArchiveOldFileOnStartup,
                ArchiveEvery = settings.RotateLogFiles ? (FileArchivePeriod)settings.ArchiveEvery : FileArchivePeriod.None,
                ArchiveAboveSize = settings.RotateLogFiles ? settings.ArchiveAboveSize : -1,
                MaxArchiveFiles = settings.MaxArchiveFiles
            };
            config.AddRule(NLog.LogLevel.FromString(settings.FileLogLevel), NLog.LogLevel.Fatal, file_target);

            LogManager.Configuration = config;
        }
    }
}
