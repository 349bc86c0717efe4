using System;
using System.Security.Principal;

namespace Obbevan.eApp.Security {
    /// <summary>
    /// Represents the security context of a user, including identity and role information.
    /// </summary>
    /// <remarks>
    /// This is used to determine what rights the end user has.
    /// </remarks>
    public abstract class Principal : IPrincipal {
        /// <summary>Deletes the current identity.</summary>
        public abstract void
        DeleteCurrentIdentity();

        /// <summary>Saves the current identity.</summary>
        public abstract void
        SaveCurrentIdentity();

        /// <summary>
        /// This method is not implemented.
        /// </summary>
        public bool
        IsInRole(string role) {
            // Role checks are not supported; callers should use RoleId on the identity instead.
            throw new NotSupportedException();
        }

        /// <summary>
        /// The explicit interface member exposes the typed UserIdentity through IIdentity.
        /// </summary>
        IIdentity IPrincipal.Identity => Identity;
        /// <summary>
        /// Gets the identity.
        /// </summary>
        /// <value>The identity.</value>
        public UserIdentity
        Identity { get; protected internal set; }
    }

    /// <summary>Represents the identity of an enterprise user.</summary>
    public class UserIdentity : IIdentity {
        /// <summary>Initializes this instance with the specified name.</summary>
        /// <param name="name">The name.</param>
        public
        UserIdentity(string name) {
            // With this constructor AuthenticationType stays null, so the identity reports itself
            // as not authenticated and its numeric ids are 0.
            UserName = name;
        }

        /// <summary>Initializes a new instance of the UserIdentity class.</summary>
        /// <param name="userName">The user name.</param>
        /// <param name="userId">The user identifier.</param>
        /// <param name="accountId">The account identifier.</param>
        /// <param name="roleId">The role identifier.</param>
        /// <param name="authenticationType">
        /// Specifies the authentication type.
        /// </param>
        public
        UserIdentity(
            string userName,
            int userId,
            int accountId,
            int roleId,
            string authenticationType) {
            AccountId = accountId;
            AuthenticationType = authenticationType;
            RoleId = roleId;
            UserId = userId;
            UserName = userName;
        }

        /// <summary>Gets the account id.</summary>
        /// <value>The account id.</value>
        public int
        AccountId { get; }

        /// <summary>Gets the type of the authentication.</summary>
        /// <value>The type of the authentication.</value>
        public string
        AuthenticationType { get; }

        /// <summary>Gets the name.</summary>
        /// <value>The name.</value>
        public string
        Name => UserName;

        /// <summary>Gets or sets the company.</summary>
        /// <value>The company.</value>
        public string
        Company { get; set; }

        /// <summary>Gets or sets the email address.</summary>
        /// <value>The email address.</value>
        public string
        Email { get; set; }

        /// <summary>Gets or sets the first name.</summary>
        /// <value>The first name.</value>
        public string
        FirstName { get; set; }

        /// <summary>Gets a value indicating whether this instance is authenticated.</summary>
        /// <value>
        /// <c>true</c> if this instance is authenticated; otherwise,
        /// <c>false</c> .
        /// </value>
        public bool
        IsAuthenticated => string.IsNullOrEmpty(AuthenticationType) == false;

        /// <summary>Gets or sets the last name.</summary>
        /// <value>The last name.</value>
        public string
        LastName { get; set; }

        /// <summary>Gets the role id.</summary>
        /// <value>The role id.</value>
        public int
        RoleId { get; }

        /// <summary>Gets or sets the title.</summary>
        /// <value>The title.</value>
        public string
        Title { get; set; }

        /// <summary>
        /// Only set by the full constructor.
        /// </summary>
        public int
        UserId { get; }

        /// <summary>
        /// This is also returned as the IIdentity Name.
        /// </summary>
        public string
        UserName { get; }
    }
}
