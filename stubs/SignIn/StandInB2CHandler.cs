// Stand-in for the Azure AD B2C token endpoint (/tfp/<tenant>/<policy>/oauth2/v2.0/token), answered in process through the HTTP client factory MSAL is built with.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace SignIn
{
    public sealed class StandInB2CHandler : HttpMessageHandler
    {
        public const string TenantGuid = "11111111-2222-3333-4444-555555555555";
        private readonly string usersFile;

        public StandInB2CHandler(string usersFile)
        {
            this.usersFile = usersFile;
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var seg = request.RequestUri.AbsolutePath.Trim('/').Split('/');
            if (request.Method != HttpMethod.Post || seg.Length != 6 || seg[0] != "tfp" || seg[3] != "oauth2" || seg[5] != "token")
                return new HttpResponseMessage(HttpStatusCode.NotFound);
            var form = (await request.Content.ReadAsStringAsync(cancellationToken)).Split('&', StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.Split('=', 2)).ToDictionary(p => WebUtility.UrlDecode(p[0]), p => p.Length > 1 ? WebUtility.UrlDecode(p[1]) : "");
            string grant = form.GetValueOrDefault("grant_type");
            string name, email; bool newUser = false;
            // Any code is accepted and the user is taken from DEVICE_USER_NAME and
            // DEVICE_USER_EMAIL, whereas B2C redeems only a code it issued.
            if (grant == "authorization_code" && form.ContainsKey("code"))
            {
                name = Environment.GetEnvironmentVariable("DEVICE_USER_NAME") ?? "Device User";
                email = Environment.GetEnvironmentVariable("DEVICE_USER_EMAIL") ?? "user@device.local";
                newUser = RecordSignIn(ObjectId(email));
            }
            else if (grant == "refresh_token" && form.GetValueOrDefault("refresh_token", "").StartsWith("rt."))
            {
                // This refresh token is base64url JSON holding the name and email, and only its
                // rt. prefix is checked, unlike B2C's opaque refresh tokens.
                var rt = JsonSerializer.Deserialize<Dictionary<string, string>>(Encoding.UTF8.GetString(FromB64(form["refresh_token"].Split('.')[1])));
                name = rt["name"]; email = rt["email"];
            }
            else return Json(HttpStatusCode.BadRequest, new Dictionary<string, object> { ["error"] = "invalid_grant", ["error_description"] = "AADB2C90080: The provided grant is not valid." });

            string oid = ObjectId(email), policy = seg[2].ToLowerInvariant();
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var id = new Dictionary<string, object>
            {
                ["iss"] = $"https://{request.RequestUri.Host}/{TenantGuid}/v2.0/", ["aud"] = form.GetValueOrDefault("client_id"),
                ["exp"] = now + 3600, ["nbf"] = now, ["iat"] = now, ["auth_time"] = now, ["sub"] = oid, ["oid"] = oid, ["tid"] = TenantGuid,
                ["name"] = name, ["emails"] = new[] { email }, ["tfp"] = policy.ToUpperInvariant(), ["ver"] = "1.0"
            };
            if (newUser) id["newUser"] = true;
            string scope = string.Join(' ', form.GetValueOrDefault("scope", "").Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Where(s => s != "openid" && s != "profile" && s != "offline_access"));
            return Json(HttpStatusCode.OK, new Dictionary<string, object>
            {
                ["token_type"] = "Bearer", ["scope"] = scope, ["expires_in"] = 3600, ["ext_expires_in"] = 3600,
                ["access_token"] = Jwt(new Dictionary<string, object>(id) { ["aud"] = scope, ["scp"] = scope }),
                ["refresh_token"] = "rt." + B64(JsonSerializer.Serialize(new Dictionary<string, string> { ["name"] = name, ["email"] = email, ["n"] = Guid.NewGuid().ToString("N") })),
                ["id_token"] = Jwt(id),
                ["client_info"] = B64(JsonSerializer.Serialize(new { uid = $"{oid}-{policy}", utid = TenantGuid }))
            });
        }

        // true the first time this user signs in on the device (kept across runs in the users file)
        private bool RecordSignIn(string oid)
        {
            lock (this)
            {
                if (File.Exists(usersFile) && File.ReadAllLines(usersFile).Contains(oid)) return false;
                Directory.CreateDirectory(Path.GetDirectoryName(usersFile));
                File.AppendAllLines(usersFile, new[] { oid });
                return true;
            }
        }

        /// <summary>
        /// The same email always maps to the same GUID, built from its MD5 after trimming and
        /// lowercasing, whereas B2C assigns an object id when the account is created.
        /// </summary>
        public static string ObjectId(string email)
        {
            return new Guid(MD5.HashData(Encoding.UTF8.GetBytes(email.Trim().ToLowerInvariant()))).ToString();
        }

        /// <summary>
        /// Tokens carry alg none and an empty signature, unlike B2C's signed tokens.
        /// </summary>
        static string Jwt(object claims) => B64("{\"alg\":\"none\",\"typ\":\"JWT\"}") + "." + B64(JsonSerializer.Serialize(claims)) + ".";
        static string B64(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        static byte[] FromB64(string s) => Convert.FromBase64String(s.Replace('-', '+').Replace('_', '/').PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
        static HttpResponseMessage Json(HttpStatusCode status, object o) => new HttpResponseMessage(status) { Content = new StringContent(JsonSerializer.Serialize(o), Encoding.UTF8, "application/json") };
    }

    public sealed class StandInHttpClientFactory : Microsoft.Identity.Client.IMsalHttpClientFactory
    {
        private readonly HttpClient client;

        public StandInHttpClientFactory(HttpMessageHandler handler)
        {
            client = new HttpClient(handler, false);
        }

        public HttpClient GetHttpClient() => client;
    }
}
