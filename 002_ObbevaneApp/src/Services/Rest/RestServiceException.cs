/*
 * Represents a REST service failure that can carry the endpoint and request payload alongside the
 * message and inner exception. Only the constructors set these details. ToString prints the type
 * and message, then each detail that is present, then the inner exception and stack trace.
 */
using System.Text;

namespace Obbevan.eApp.Services.Rest
{
    public class RestServiceException : ServiceException
    {
        /// <summary>
        /// Stays null when a constructor without an endpoint argument is used.
        /// </summary>
        public string Endpoint { get; private set; }
        public string RequestPayload { get; private set; }

        public RestServiceException() {}
        public RestServiceException(string message) : base(message) {}
        public RestServiceException(string message, System.Exception innerException) : base(message, innerException) { }

        public RestServiceException(string message, string endpoint) : base(message)
        {
            Endpoint = endpoint;
        }

        public RestServiceException(string message, string endpoint, System.Exception innerException)
            : base(message, innerException)
        {
            Endpoint = endpoint;
        }

        public RestServiceException(string message, string endpoint, string requestPayload) : base(message)
        {
            Endpoint = endpoint;
            RequestPayload = requestPayload;
        }

        public RestServiceException(string message, string endpoint, string requestPayload, System.Exception innerException)
            : base(message, innerException)
        {
            Endpoint = endpoint;
            RequestPayload = requestPayload;
        }

        public override string ToString()
        {
            var builder = new StringBuilder().AppendFormat("{0}: {1}", GetType().FullName, Message);

            // Null and empty values are both skipped, so no empty labels are printed.
            if (!string.IsNullOrEmpty(Endpoint))
            {
                builder.AppendLine().AppendFormat("Endpoint: '{0}'", Endpoint);
            }

            if (!string.IsNullOrEmpty(RequestPayload))
            {
                // The trailing AppendLine makes a following inner-exception marker start on a
                // fresh line.
                builder.AppendLine().AppendLine("Request payload:").Append("\t").AppendLine(RequestPayload);   
            }
            
            if (InnerException != null)
            {
                // Append uses the inner exception's own ToString, so a nested RestServiceException
                // prints its endpoint and payload too.
                builder.Append(" ---> ").Append(InnerException);
            }

            if (StackTrace != null)
            {
                builder.AppendLine().Append(StackTrace);
            }

            return builder.ToString();
        }
    }
}
