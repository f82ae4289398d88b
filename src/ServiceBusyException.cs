using System;

namespace Torritix.Obviria.UpdateClient
{
    /// <summary>
    /// Thrown when the service already runs an operation that the request may not join.
    /// </summary>
    public sealed class ServiceBusyException : Exception
    {
        public ServiceBusyException(string message)
          : base(message)
        {
        }
    }
}
