using System;

namespace Torritix.Obviria.UpdateClient
{
    /// <summary>
    /// Thrown when an operation is requested while the service is blocked, e.g. while it updates
    /// itself.
    /// </summary>
    public sealed class ServiceBlockedException : Exception
    {
        /// <summary>
        /// The operation id under which the progress of a blocked service is reported.
        /// </summary>
        public static readonly Guid SERVICE_BLOCKED_GUID = new Guid("5e3b8c1a-0d2f-4b6e-9a71-c4f0e2d9b813");

        public ServiceBlockedException()
          : base("Unable to execute operation because the service is blocked.")
        {
        }
    }
}
