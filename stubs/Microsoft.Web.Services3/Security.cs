// Stand-in for WSE 3.0's Microsoft.Web.Services3 (not served by any registry): only the members
// that DALRITRO.WseBase.CustomUsernameTokenManager uses, plus VerifyToken, the call through which
// the WSE pipeline drives a token manager for an incoming UsernameToken.
using System;
using System.Web.Services.Protocols;
using System.Xml;

namespace Microsoft.Web.Services3.Security
{
    /// <summary>
    /// A SOAP fault raised by the security pipeline, carrying a WS-Security fault code.
    /// </summary>
    public class SecurityFault : SoapHeaderException
    {
        public const string WsseNamespace = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd";

        public static readonly XmlQualifiedName FailedAuthenticationCode = new XmlQualifiedName("FailedAuthentication", WsseNamespace);

        public SecurityFault(string message, XmlQualifiedName code)
            : base(message, code)
        {
        }
    }
}

namespace Microsoft.Web.Services3.Security.Tokens
{
    public enum PasswordOption
    {
        SendNone,
        SendHashed,
        SendPlainText
    }

    /// <summary>
    /// A WS-Security username token as it arrives with a request.
    /// </summary>
    public class UsernameToken
    {
        public UsernameToken(string username, string password, PasswordOption passwordOption)
        {
            Username = username;
            Password = password;
            PasswordOption = passwordOption;
        }

        public string Username { get; }

        public string Password { get; }

        public PasswordOption PasswordOption { get; }
    }

    /// <summary>
    /// Authenticates username tokens. The pipeline calls VerifyToken: the manager supplies the
    /// password for the token (AuthenticateToken), checks it (VerifyPlainTextPassword), and any
    /// failure ends in OnLogonUserFailed.
    /// </summary>
    public class UsernameTokenManager
    {
        public UsernameTokenManager()
        {
        }

        /// <summary>
        /// Configuration nodes from the securityTokenManager element; this host reads none.
        /// </summary>
        public UsernameTokenManager(XmlNodeList nodes)
        {
        }

        /// <summary>
        /// Verifies an incoming token the way the WSE pipeline does.
        /// </summary>
        public virtual void VerifyToken(UsernameToken token)
        {
            if (token == null)
            {
                throw new ArgumentNullException("token");
            }

            try
            {
                VerifyPlainTextPassword(token, AuthenticateToken(token));
            }
            catch (SecurityFault)
            {
                throw;
            }
            catch (Exception)
            {
                OnLogonUserFailed(token);
            }
        }

        /// <summary>
        /// Returns the password of a Windows account. Logging on to a Windows account needs a
        /// Windows host, so on this host no account's password can be supplied and null is
        /// returned, which fails the check.
        /// </summary>
        protected virtual string AuthenticateToken(UsernameToken token)
        {
            return null;
        }

        protected virtual void VerifyPlainTextPassword(UsernameToken token, string authenticatedPassword)
        {
            if (authenticatedPassword == null || token.Password != authenticatedPassword)
            {
                throw new InvalidOperationException("The password provided by the SecurityTokenManager does not match the one on the incoming token.");
            }
        }

        protected virtual void OnLogonUserFailed(UsernameToken token)
        {
            throw new SecurityFault("The security token could not be authenticated or authorized.", SecurityFault.FailedAuthenticationCode);
        }
    }
}
