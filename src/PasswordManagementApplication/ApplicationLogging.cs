/*
 * Builds a Serilog console logger that stamps every event's SourceContext with the given name, so
 * the output template prints that name after the level.
 */
using Serilog;

namespace PasswordManagementApplication
{
    internal static class ApplicationLogging
    {
        public static ILogger CreateLogger(string name)
        {
            return new LoggerConfiguration()
                .Enrich.WithProperty(Serilog.Core.Constants.SourceContextPropertyName, name)
                .WriteTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {SourceContext}: {Message:lj}{NewLine}{Exception}")
                .CreateLogger();
        }
    }
}
