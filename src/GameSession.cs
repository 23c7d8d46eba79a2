/*
 * Signs a player in by posting JSON credentials to an allowed HTTPS endpoint and turns the reply
 * into a session that carries the server's session cookie. Login checks the address and sends the
 * request without following redirects. It passes the body to Parse, which checks the success flag
 * and the user fields. It then fills Origin and CookieName from the target and reads the cookie
 * the handler collected. Every failure surfaces as an InvalidOperationException carrying a message
 * for the user.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace GarbeZa
{
    internal sealed class GameSession
    {
        internal string User;
        internal string Nickname;
        internal string SessionCookie;
        internal string Origin;
        internal string CookieName;

        /// <summary>
        /// A missing success field counts as failure, and the server's message is reused when
        /// present. A reply with success true is still rejected unless both user and nickname are
        /// non-empty.
        /// </summary>
        internal static GameSession Parse(string json)
        {
            var value = JObject.Parse(json);
            if (!((bool?)value["success"] ?? false))
                throw new InvalidOperationException((string)value["message"] ?? "Giriş yapılamadı.");

            var session = new GameSession
            {
                User = (string)value["user"],
                Nickname = (string)value["nickname"]
            };
            if (string.IsNullOrEmpty(session.User) || string.IsNullOrEmpty(session.Nickname))
                throw new InvalidOperationException("Oturum bilgisi alınamadı.");
            return session;
        }

        internal static async Task<GameSession> Login(string user, string password, string endpoint)
        {
            var target = new Uri(endpoint);
            // Credentials are posted only over HTTPS to the two listed hosts, and a malformed
            // endpoint already throws in the Uri constructor.
            if (target.Scheme != Uri.UriSchemeHttps || (target.Host != "dorverix.com" && target.Host != "s2.dorverix.com"))
                throw new InvalidOperationException("Güvenli giriş adresi gerekli.");
            // This sets the protocol for the whole process, so later connections made through
            // ServicePointManager also use TLS 1.2.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            // Because redirects are not followed, a 3xx reply fails the status check below.
            using (var handler = new HttpClientHandler { AllowAutoRedirect = false })
            using (var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(40) })
            {
                client.DefaultRequestHeaders.UserAgent.ParseAdd("DorveRixLauncher/3.4");
                var body = new JObject { ["username"] = user, ["password"] = password };
                using (var content = new StringContent(body.ToString(), Encoding.UTF8, "application/json"))
                using (var response = await client.PostAsync(target, content))
                {
                    if (!response.IsSuccessStatusCode)
                        throw new InvalidOperationException("Giriş hizmetine ulaşılamadı. Tekrar dene.");
                    var session = Parse(await response.Content.ReadAsStringAsync());
                    session.Origin = target.GetLeftPart(UriPartial.Authority);
                    // The second host uses its own cookie name, and the other allowed host uses
                    // the PHP session name.
                    session.CookieName = target.Host == "s2.dorverix.com" ? "DORVERIX_S2" : "PHPSESSID";
                    // The handler's container holds whatever cookies the login reply set, and a
                    // login without the expected cookie is treated as failed.
                    var cookie = handler.CookieContainer.GetCookies(target)[session.CookieName];
                    if (cookie == null || string.IsNullOrEmpty(cookie.Value))
                        throw new InvalidOperationException("Oyun oturumu kurulamadı. Tekrar giriş yap.");
                    session.SessionCookie = cookie.Value;
                    return session;
                }
            }
        }
    }
}
