using System;

namespace Torritix.Obviria.UpdateClient
{
    /// <summary>
    /// Thrown when an operation is requested while the machine waits for a reboot.
    /// </summary>
    public sealed class RebootPendingException : Exception
    {
        public RebootPendingException(string message)
          : base(message)
        {
        }
    }
}
