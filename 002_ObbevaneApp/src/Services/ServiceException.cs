using System;

namespace Obbevan.eApp.Services
{
    /// <summary>
    /// Base of the errors that a service reports.
    /// </summary>
    public class ServiceException : Exception
    {
        public ServiceException() {}
        public ServiceException(string message) : base(message) {}
        public ServiceException(string message, Exception innerException) : base(message, innerException) {}
    }
}
