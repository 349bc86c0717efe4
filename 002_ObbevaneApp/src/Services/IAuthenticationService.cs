using System.Threading;
using System.Threading.Tasks;

namespace Obbevan.eApp.Services
{
    /// <summary>
    /// Service for authenticating user.
    /// </summary>
    public interface IAuthenticationService
    {
        /// <summary>
        /// Authenticate the specified user.
        /// </summary>
        /// <param name="userName"> Username of the user to be authenticated. </param>
        /// <param name="password"> Password of the user to be authenticated. </param>
        /// <returns> Task to be resolved to a value indicating if authentication was succesful. </returns>
        Task<bool> AuthenticateAsync(string userName, string password, CancellationToken cancellationToken);

        /// <summary>
        /// Logout the current user.
        /// </summary>
        void Logout();
    }
}
