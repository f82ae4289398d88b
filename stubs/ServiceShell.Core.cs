// Stand-in for the maker's Torritix.Obviria.ServiceShell.Core assembly: the caller's identity and the
// channels to the in-process services, with the retry on a stale channel that the update client relies on.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.ServiceModel;

namespace Torritix.Obviria.ServiceShell.Core
{
    /// <summary>
    /// The calling program's identity; every service call carries it.
    /// </summary>
    public class ApplicationInfo
    {
        public ApplicationInfo(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    /// <summary>
    /// Keeps one channel per module name to the service registered under that name.
    /// </summary>
    public static class ServiceFactoryPool
    {
        private static readonly object _Lock = new object();
        private static readonly Dictionary<string, Registration> _Registrations = new Dictionary<string, Registration>();
        private static readonly Dictionary<string, object> _Channels = new Dictionary<string, object>();

        /// <summary>
        /// Makes the service answer for the module; channels made for an earlier registration go
        /// stale.
        /// </summary>
        public static void Register(string moduleName, object service)
        {
            lock (_Lock)
            {
                Unregister(moduleName);
                _Registrations[moduleName] = new Registration { Service = service, IsOpen = true };
            }
        }

        /// <summary>
        /// Ends the module's registration, as a stopped service does; its channels go stale.
        /// </summary>
        public static void Unregister(string moduleName)
        {
            lock (_Lock)
            {
                if (_Registrations.Remove(moduleName, out Registration registration))
                {
                    registration.IsOpen = false;
                }
            }
        }

        /// <summary>
        /// Gives the module's cached channel, made on first use.
        /// </summary>
        public static T GetChannel<T>(string moduleName) where T : class
        {
            lock (_Lock)
            {
                if (!_Channels.TryGetValue(moduleName, out object channel))
                {
                    if (!_Registrations.TryGetValue(moduleName, out Registration registration))
                    {
                        throw new EndpointNotFoundException(string.Format("No service listens for {0}.", moduleName));
                    }

                    T proxy = DispatchProxy.Create<T, ServiceChannel>();
                    (proxy as ServiceChannel).Registration = registration;
                    _Channels[moduleName] = channel = proxy;
                }
                return (T)channel;
            }
        }

        /// <summary>
        /// Drops the module's channel when the exception is a communication failure.
        /// </summary>
        public static void InvalidateOnCommunicationFailure(string moduleName, Exception ex)
        {
            if (ex is CommunicationException)
            {
                lock (_Lock)
                {
                    _Channels.Remove(moduleName);
                }
            }
        }

        public static bool IsStaleConnectionException(Exception ex)
        {
            return ex is CommunicationObjectFaultedException || ex is CommunicationObjectAbortedException;
        }

        internal sealed class Registration
        {
            public object Service;
            public bool IsOpen;
        }

        /// <summary>
        /// Forwards each call to the registered service while its registration is open.
        /// </summary>
        internal class ServiceChannel : DispatchProxy
        {
            internal Registration Registration;

            protected override object Invoke(MethodInfo targetMethod, object[] args)
            {
                if (!Registration.IsOpen)
                {
                    throw new CommunicationObjectFaultedException("The channel to the service is faulted.");
                }

                try
                {
                    return targetMethod.Invoke(Registration.Service, args);
                }
                catch (TargetInvocationException ex)
                {
                    ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                    throw;
                }
            }
        }
    }

    /// <summary>
    /// Calls a service through the module's pooled channel and retries once on a stale one.
    /// </summary>
    public sealed class ResilientServiceInvoker<T> : IDisposable where T : class
    {
        private readonly string _ModuleName;
        private readonly object _Lock;
        private bool _Disposed;

        public ResilientServiceInvoker(string moduleName, object lockObject)
        {
            _ModuleName = moduleName;
            _Lock = lockObject;
        }

        public R Invoke<R>(Func<T, R> call, bool allowRetry)
        {
            lock (_Lock)
            {
                ObjectDisposedException.ThrowIf(_Disposed, this);
                try
                {
                    return call(ServiceFactoryPool.GetChannel<T>(_ModuleName));
                }
                catch (Exception ex) when (ServiceFactoryPool.IsStaleConnectionException(ex))
                {
                    ServiceFactoryPool.InvalidateOnCommunicationFailure(_ModuleName, ex);
                    if (!allowRetry)
                    {
                        throw;
                    }
                    return call(ServiceFactoryPool.GetChannel<T>(_ModuleName));
                }
            }
        }

        public void Invoke(Action<T> call, bool allowRetry)
        {
            Invoke<object>((service) => { call(service); return null; }, allowRetry);
        }

        public void Dispose()
        {
            _Disposed = true;
        }
    }
}
