/*
 * Runs the password management engine as a Topshelf-hosted service that serves a named pipe and
 * hands each message to a MessageProcessor. A Serilog logger is built first and becomes the global
 * logger, so UseSerilog and static Log calls share it. The service starts automatically and
 * restarts five seconds after a failure. Unhandled exceptions are logged as fatal.
 */
using System;

using PasswordManagementApplication;

using PasswordManagementServer.Properties;

using Serilog;

using Topshelf;
using Topshelf.Logging;

namespace PasswordManagementServer
{
    internal static class Program
    {
        public static void Main()
        {
            var logger = ApplicationLogging.CreateLogger(nameof(PasswordManagementEngine));

            // This is assigned before HostFactory.Run, so static Log calls made while the service
            // runs, such as those in RabbitMqActions, reach this logger.
            Log.Logger = logger;

            HostFactory.Run(hc =>
            {
                hc.Service<NamedPipeServer>(s =>
                {
                    s.ConstructUsing(() => new NamedPipeServer(new MessageProcessor(), "BrimerelPasswordManager", PasswordManagementCommon.Constants.PIPE_ENCODING));
                    s.WhenStarted(ps => ps.Start());
                    s.WhenStopped(ps => { });
                });
                hc.EnableServiceRecovery(rc =>
                {
                    rc.RestartService(TimeSpan.FromSeconds(5));
                    rc.SetResetPeriod(0);
                });
                hc.OnException(e => logger.Fatal(e, "An unhandled exception occurred."));
                hc.SetDescription(Resources.ServiceDescription);
                hc.SetDisplayName(Resources.ServiceDisplayName);
                hc.SetServiceName("BrimerelPasswordManagementEngine");
                hc.StartAutomatically();
                hc.UseSerilog();
            });
        }
    }
}
