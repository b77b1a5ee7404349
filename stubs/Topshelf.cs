// Stand-in for the Topshelf service host, which the package registry here does not serve: only the members
// that Program calls. It runs the service in the console, as Topshelf's "run" does: builds it, starts it,
// says that it is running, waits for Ctrl+C, stops it and disposes it. Recovery and start mode belong to the
// Windows service manager and do nothing here.
using System;
using System.Threading;

namespace Topshelf
{
    public static class HostFactory
    {
        /// <summary>
        /// Topshelf's HostFactory.Run returns a TopshelfExitCode; this one returns nothing.
        /// </summary>
        public static void Run(Action<HostConfigurator> configure)
        {
            var host = new HostConfigurator();
            configure(host);
            host.Run();
        }
    }

    public class HostConfigurator
    {
        private string _displayName;
        private Action<Exception> _onException = e => { };
        private string _serviceName;
        private Func<Action> _startService;

        internal Action<string> Log { get; set; } = Console.WriteLine;

        public void EnableServiceRecovery(Action<ServiceRecoveryConfigurator> configure)
        {
            configure(new ServiceRecoveryConfigurator());
        }

        public void OnException(Action<Exception> handler)
        {
            _onException = handler;
        }

        public void Service<T>(Action<ServiceConfigurator<T>> configure) where T : class
        {
            var service = new ServiceConfigurator<T>();
            configure(service);
            _startService = () =>
            {
                var instance = service.Factory();
                service.Start(instance);
                return () =>
                {
                    service.Stop(instance);
                    (instance as IDisposable)?.Dispose();
                };
            };
        }

        /// <summary>
        /// The description is dropped here; Topshelf keeps it as the description of the installed
        /// Windows service.
        /// </summary>
        public void SetDescription(string description)
        {
        }

        public void SetDisplayName(string displayName)
        {
            _displayName = displayName;
        }

        public void SetServiceName(string serviceName)
        {
            _serviceName = serviceName;
        }

        public void StartAutomatically()
        {
        }

        internal void Run()
        {
            var stopRequested = new ManualResetEventSlim();
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                stopRequested.Set();
            };

            Action stop;
            try
            {
                stop = _startService();
            }
            catch (Exception e)
            {
                _onException(e);
                return;
            }

            Log($"The {_serviceName} service ({_displayName}) is now running, press Control+C to exit.");
            stopRequested.Wait();
            Log($"Stopping the {_serviceName} service");
            stop();
        }
    }

    public class ServiceConfigurator<T> where T : class
    {
        internal Func<T> Factory { get; private set; }

        internal Action<T> Start { get; private set; }

        internal Action<T> Stop { get; private set; }

        public void ConstructUsing(Func<T> factory)
        {
            Factory = factory;
        }

        public void WhenStarted(Action<T> start)
        {
            Start = start;
        }

        public void WhenStopped(Action<T> stop)
        {
            Stop = stop;
        }
    }

    public class ServiceRecoveryConfigurator
    {
        public void RestartService(TimeSpan delay)
        {
        }

        public void SetResetPeriod(int days)
        {
        }
    }
}

namespace Topshelf.Logging
{
    public static class SerilogConfiguratorExtensions
    {
        public static void UseSerilog(this HostConfigurator configurator)
        {
            configurator.Log = message => Serilog.Log.Information("{HostMessage:l}", message);
        }
    }
}
