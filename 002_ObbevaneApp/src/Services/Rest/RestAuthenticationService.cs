/*
 * Signs a user in against a REST endpoint by putting the escaped user name and an aliased password
 * into a GET path and reading an XML reply. AuthenticateAsync first runs both sanitizers, then
 * requests through the inherited Client. If the reply is not "fail", it builds a UserIdentity from
 * nested XML and passes it to Login. Login and Logout both act on the shared Principal from
 * BaseService, which holds the current identity and saves or deletes it. Logout should follow a
 * sign-in, because it reads the name of the identity already set.
 */
namespace Obbevan.eApp.Services.Rest
{
    #region

    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Net.Http;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Xml.Linq;

    using Obbevan.eApp.Extensions;
    using Obbevan.eApp.Security;

    #endregion

    /// <summary>
    /// Provides REST-based authentication services.
    /// </summary>
    public class RestAuthenticationService : BaseService, IAuthenticationService
    {
        #region

        /// <summary>
        /// Used in the SanitizePassword method.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, string> CharacterAliases = new ReadOnlyDictionary<string, string>(new Dictionary<string, string>
        {
            {
                "!", 
                "ex1ex2ex3ex4"
            }, 
            {
                "@", 
                "at1at2at3at4"
            }, 
            {
                "#", 
                "hash1hash2hash3hash4"
            }, 
            {
                "$", 
                "dollar1dollar2dollar3dollar4"
            }, 
            {
                "%", 
                "percent1percent2percent3percent4"
            }, 
            {
                "^", 
                "up1up2up3up4"
            }, 
            {
                "&", 
                "and1and2and3and4"
            }, 
            {
                "*", 
                "asterisk1asterisk2asterisk3asterisk4"
            }, 
            {
                "(", 
                "lparen1lparen2lparen3lparen4"
            }, 
            {
                ")", 
                "rparen1rparen2rparen3rparen4"
            }, 
            {
                "-", 
                "dash1dash2dash3dash4"
            }, 
            {
                "_", 
                "under1under2under3under4"
            }, 
            {
                "=", 
                "equal1equal2equal3equal4"
            }, 
            {
                "+", 
                "plus1plus2plus3plus4"
            }, 
            {
                "`", 
                "tic1tic2tic3tic4"
            }, 
            {
                "~", 
                "curv1curv2curv3curv4"
            }, 
            {
                "[", 
                "lbrace1lbrace2lbrace3lbrace4"
            }, 
            {
                "]", 
                "rbrace1rbrace2rbrace3rbrace4"
            }, 
            {
                "{", 
                "lbracket1lbracket2lbracket3lbracket4"
            }, 
            {
                "}", 
                "rbracket1rbracket2rbracket3rbracket4"
            }, 
            {
                "|", 
                "pipe1pipe2pipe3pipe4"
            }, 
            {
                @"\", 
                "fslash1fslash2fslash3fslash4"
            }, 
            {
                ";", 
                "semi1semi2semi3semi4"
            }, 
            {
                ":", 
                "colon1colon2colon3colon4"
            }, 
            {
                "'", 
                "apos1apos2apos3apos4"
            }, 
            {
                "\"", 
                "quote1quote2quote3quote4"
            }, 
            {
                ",", 
                "comma1comma2comma3comma4"
            }, 
            {
                ".", 
                "period1period2period3period4"
            }, 
            {
                "<", 
                "left1left2left3left4"
            }, 
            {
                ">", 
                "right1right2right3right4"
            }, 
            {
                "/", 
                "bslash1bslash2bslash3bslash4"
            }, 
            {
                "?", 
                "question1question2question3question4"
            }
        });

        #endregion

        #region Constructors and Destructors

        /// <summary>
        /// Initializes a new instance of the <see cref="RestAuthenticationService"/> class.
        /// </summary>
        /// <param name="principal">
        /// The principal.
        /// </param>
        public RestAuthenticationService(Principal principal)
            : base(principal)
        {
        }

        #endregion

        #region Public Methods and Operators

        /// <summary>
        /// Authenticates the asynchronous.
        /// </summary>
        /// <param name="userName">Name of the user.</param>
        /// <param name="password">The password.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <exception cref="System.ArgumentNullException">
        /// </exception>
        public async Task<bool> AuthenticateAsync(
            string userName, 
            string password, 
            CancellationToken cancellationToken)
        {
            // Throws ArgumentNullException before any request is made if userName is null; the
            // password is checked in the same way on the next line.
            string sanitizedUserName = this.SanitizeUsername(userName);
            string sanitizedPassword = this.SanitizePassword(password);

            // The credentials become two path segments, so each sanitizer must leave no raw slash
            // or other URL delimiter; for example, "jdoe" and "a!" give
            // "Authenticate/jdoe/aex1ex2ex3ex4".
            string relativeUrl = "Authenticate/" + sanitizedUserName + "/" + sanitizedPassword;

            // The using block disposes the response on every exit path, including when an
            // exception is thrown while reading or parsing the body.
            using (HttpResponseMessage response =
                await this.Client.ControlledGetAsync(relativeUrl, cancellationToken))
            {
                // A non-success status throws HttpRequestException, so false is returned only for
                // a well-formed reply whose text is "fail".
                response.EnsureSuccessStatusCode();
                // The body must be a single well-formed XML element; any other content makes
                // XElement.Parse throw instead of returning false.
                var loginResults = XElement.Parse(await response.Content.ReadAsStringAsync());

                // Value joins all text inside the root element, and ToLower makes the match
                // case-insensitive, so "FAIL" and "Fail" both mean rejection.
                if (loginResults.Value.ToLower() != "fail")
                {
                    // Runs before Login so that a parse failure throws and leaves the Principal
                    // unchanged.
                    UserIdentity identity = UserIdentityFrom(loginResults);
                    this.Login(identity);
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Removes the current user.
        /// </summary>
        public void Logout()
        {
            // Keeps only the user name by building a UserIdentity from it alone. Name is read
            // before the assignment, so this throws if no identity was ever set.
            this.Principal.Identity = new UserIdentity(this.Principal.Identity.Name);
            // Runs after the identity is swapped, so the Principal already holds the name-only
            // identity when the stored one is deleted.
            this.Principal.DeleteCurrentIdentity();
        }

        #endregion

        #region Methods

        /// <summary>
        /// Makes the given identity current on the shared Principal, then calls
        /// SaveCurrentIdentity; both steps run in that order on every successful sign-in.
        /// </summary>
        private void Login(UserIdentity identity)
        {
            this.Principal.Identity = identity;
            this.Principal.SaveCurrentIdentity();
        }

        /// <summary>
        /// Sanitizes the name of the user.
        /// </summary>
        /// <param name="userName">
        /// Name of the user.
        /// </param>
        /// <exception cref="System.ArgumentNullException">
        /// </exception>
        private string SanitizeUsername(string userName)
        {
            if (userName == null)
            {
                throw new ArgumentNullException("userName");
            }

            // Trimming first means surrounding spaces are neither sent nor percent-encoded, so "
            // jdoe " and "jdoe" produce the same path segment.
            userName = userName.Trim();
            // Ampersands become the pair "·¿" and periods become "·" before escaping, so neither
            // reaches the URL as written; for example, "j.doe&co" becomes "j·doe·¿co".
            // EscapeDataString then percent-encodes these non-ASCII characters and any other
            // reserved ones, such as a slash.
            userName = Uri.EscapeDataString(userName.Replace("&", "·¿").Replace('.', '·'));

            return userName;
        }

        /// <summary>
        /// Sanitizes the password for safetrans and other special characters.
        /// </summary>
        /// <param name="password">
        /// The password.
        /// </param>
        /// <exception cref="System.ArgumentNullException">
        /// </exception>
        private string SanitizePassword(string password)
        {
            // Only the symbols listed in CharacterAliases are replaced, and letters, digits and
            // spaces pass through unchanged.
            if (password == null)
            {
                throw new ArgumentNullException("password");
            }

            // 91 Outer brackets replacement		:  [  ==> lbrace1lbrace2lbrace3lbrace4 
            // 93 Outer brackets replacement		:  ]  ==> rbrace1rbrace2rbrace3rbrace4 
            // 123 Curly braces replacement		:  {  ==> lbracket1lbracket2lbracket3lbracket4 
            // 125 Curly braces replacement		:  }  ==> rbracket1rbracket2rbracket3rbracket4 
            // 124 Pipe symbol replacement		:  |  ==> pipe1pipe2pipe3pipe4 
            // 92 Backslash replacement			:  \  ==> fslash1fslash2fslash3fslash4 
            // 59 Semi-colon replacement		:  ;  ==> semi1semi2semi3semi4 
            // 58 Colon replacement				:  :  ==> colon1colon2colon3colon4 
            // 39 Apostrophe replacement		:  '  ==> apos1apos2apos3apos4 
            // 34 Double-quote replacement		:  "  ==> quote1quote2quote3quote4 
            // 44 Comma replacement				:  ,  ==> comma1comma2comma3comma4 
            // 46 Period replacement			:  .  ==> period1period2period3period4 
            // 60 Less-than sign replacement	:  <  ==> left1left2left3left4 
            // 62 Greater-than sign replacement	:  >  ==> right1right2right3right4 
            // 47 Forward slash replacement		:  / ==> bslash1bslash2bslash3bslash4 
            // 63 Question mark replacement		:  ? ==> question1question2question3question4 

            password = CharacterAliases.Where(p => password.Contains(p.Key)).Aggregate(
                password, 
                (a, c) => a.Replace(c.Key, c.Value));

            // The Where step keeps only the aliases whose symbol appears in the password, and
            // Aggregate applies them one by one. Every replacement text is made of letters and
            // digits only, so no replacement can create a symbol that a later alias would rewrite,
            // and the order of the entries does not change the result. For example, "a.b!" becomes
            // "aperiod1period2period3period4bex1ex2ex3ex4".
            return password;
        }

        /// <summary>
        /// Users the identity from.
        /// </summary>
        /// <param name="xml">
        /// The XML.
        /// </param>
        private static UserIdentity UserIdentityFrom(XElement xml)
        {
            // The root element's text is itself an XML document, so it is parsed a second time to
            // reach the user fields.
            XElement pXml = XElement.Parse(xml.Value);
            // int.Parse throws FormatException when AccountID, Role or UserID is not a plain
            // integer, and that exception leaves AuthenticateAsync before Login is called.
            var accountId = int.Parse(GetElementValue(pXml, "AccountID", true));
            var role = int.Parse(GetElementValue(pXml, "Role", true));
            var userId = int.Parse(GetElementValue(pXml, "UserID", true));
            // The identity is built with the fixed status "online", and its profile fields are set
            // from the elements of the same names. Title is taken from the WorkTitle element.
            var identity = new UserIdentity(GetElementValue(pXml, "UserName", true), userId, accountId, role, "online")
            {
                Company = GetElementValue(pXml, "Company", true),
                Email = GetElementValue(pXml, "Email", true),
                FirstName = GetElementValue(pXml, "FirstName", true),
                LastName = GetElementValue(pXml, "LastName", true),
                Title = GetElementValue(pXml, "WorkTitle", true)
            };
            return identity;
        }

        #endregion
    }
}
