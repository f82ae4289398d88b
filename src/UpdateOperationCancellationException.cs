/*
 * Exception that UpdateClient throws when an operation's final progress shows it was canceled. Its
 * constructors only pass the message and inner exception on to Exception.
 */
using System;

namespace Torritix.Obviria.UpdateClient
{
    public sealed class UpdateOperationCancellationException : Exception
    {
        public UpdateOperationCancellationException()
        {
        }

        public UpdateOperationCancellationException(string message)
          : base(message)
        {
        }

        public UpdateOperationCancellationException(string message, Exception innerException)
          : base(message, innerException)
        {
        }
    }
}
