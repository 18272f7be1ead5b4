// Stand-in for Dropbox.Api, which is not served. Sign-in is not rebuilt: the sign-in page address
// already carries a new token to the redirect address, and the account answer refuses an empty
// token.
using System;
using System.Threading.Tasks;

namespace Dropbox.Api
{
    public enum OAuthResponseType
    {
        Token,
        Code
    }

    public class OAuth2Response
    {
        public OAuth2Response(string accessToken)
        {
            AccessToken = accessToken;
        }

        public string AccessToken { get; private set; }
    }

    public static class DropboxOAuth2Helper
    {
        public static Uri GetAuthorizeUri(OAuthResponseType type, string clientId, Uri redirectUri)
        {
            // Unlike Dropbox.Api, which gives the Dropbox sign-in page, this returns the redirect
            // address itself with a new made-up token; type and clientId are ignored.
            return new Uri(redirectUri, "#access_token=" + Guid.NewGuid().ToString("N") + "&token_type=bearer");
        }

        /// <summary>
        /// ArgumentException for an address without an access token in its fragment.
        /// </summary>
        public static OAuth2Response ParseTokenFragment(Uri redirectedUri)
        {
            string fragment = redirectedUri == null ? "" : redirectedUri.Fragment.TrimStart('#');
            foreach (string pair in fragment.Split('&'))
            {
                string[] kv = pair.Split(new char[] { '=' }, 2);
                if (kv.Length == 2 && kv[0] == "access_token" && kv[1].Length > 0)
                {
                    return new OAuth2Response(Uri.UnescapeDataString(kv[1]));
                }
            }
            throw new ArgumentException("The address holds no access token.", "redirectedUri");
        }
    }

    public class DropboxClientConfig
    {
        public DropboxClientConfig(string userAgent)
        {
            UserAgent = userAgent;
        }

        public string UserAgent { get; private set; }
    }

    public class DropboxClient
    {
        public DropboxClient(string oauth2AccessToken, DropboxClientConfig config)
        {
            Users = new Users.UsersUserRoutes(oauth2AccessToken);
        }

        public Users.UsersUserRoutes Users { get; private set; }
    }
}

namespace Dropbox.Api.Users
{
    public class FullAccount
    {
        public FullAccount(string email)
        {
            Email = email;
        }

        public string Email { get; private set; }
    }

    public class UsersUserRoutes
    {
        private readonly string m_Token;

        public UsersUserRoutes(string token)
        {
            m_Token = token;
        }

        public IAsyncResult BeginGetCurrentAccount(AsyncCallback callback, object callbackState)
        {
            // Unlike Dropbox.Api, no request is sent: any non-empty token is accepted, and the
            // email is built from its first eight characters.
            Task<FullAccount> task = Task.Run(() =>
            {
                if (String.IsNullOrEmpty(m_Token))
                {
                    throw new UnauthorizedAccessException("No access token.");
                }
                return new FullAccount("user" + m_Token.Substring(0, Math.Min(8, m_Token.Length)) + "@dropbox.stand-in");
            });
            if (callback != null)
            {
                task.ContinueWith(t => callback(t));
            }
            return task;
        }

        public FullAccount EndGetCurrentAccount(IAsyncResult asyncResult)
        {
            return ((Task<FullAccount>)asyncResult).GetAwaiter().GetResult();
        }
    }
}
