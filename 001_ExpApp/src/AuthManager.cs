/*
 * Keeps the Azure AD B2C sign-in settings, the shared MSAL client built from them, app-wide
 * sign-in state and error sentinels. The client is created lazily on the first read of
 * AuthenticationClient, using whatever RedirectUri and HttpClientFactory hold at that moment. The
 * device must set them before that read, because later changes are not seen. GetClaimRecord turns
 * a sign-in result's claims into a ClaimRecord.
 */
using System;
using System.Linq;
using System.Security.Claims;
using Microsoft.Identity.Client;

namespace ExpApp
{
    public static class AuthManager
    {
        // Azure AD B2C tenant and application registration
        public static string Tenant = "YOUR_TENANT.onmicrosoft.com";
        public static string AzureADB2CHostname = "yourtenant.b2clogin.com";
        public static string ClientID = "YOUR_CLIENT_ID";
        public static string PolicySignUpSignIn = "B2C_1_signupsignin";
        public static string PolicyEditProfile = "B2C_1_editprofile";
        public static string PolicyResetPassword = "B2C_1_passwordreset";

        public static string[] Scopes = { "https://YOUR_TENANT.onmicrosoft.com/api/read" };

        /// <summary>
        /// Static initializers run in declaration order, so these strings are fixed from the values
        /// above when the class loads. Reassigning Tenant or a policy later does not rebuild them.
        /// </summary>
        public static string AuthorityBase = $"https://{AzureADB2CHostname}/tfp/{Tenant}/";
        public static string AuthoritySignInSignUp = $"{AuthorityBase}{PolicySignUpSignIn}";
        public static string EditProfileAuthority = $"{AuthorityBase}{PolicyEditProfile}";
        public static string ResetPasswordAuthority = $"{AuthorityBase}{PolicyResetPassword}";
        public static string AppRedirectUri = $"msal{ClientID}://auth";

        // handed in by the device before the app starts (null: the app's own values)
        public static string RedirectUri;
        public static IMsalHttpClientFactory HttpClientFactory;

        public static object UIParent { get; set; }
        public static AuthenticationResult MSALAuthResult { get; set; }
        public static string AuthenticatedUserName { get; set; }

        public static string LoginButtonText = "Log in";
        public static string LogoutButtonText = "Log out";
        /// <summary>
        /// CognitiveServicesHelper puts this string in TextResult to mark a failed extraction.
        /// </summary>
        public static string DataOpsErrorString = "DataOpsError";
        public static int DataOpsErrorInt = -1;

        private static readonly Lazy<IPublicClientApplication> authenticationClient = new Lazy<IPublicClientApplication>(() =>
        {
            var builder = PublicClientApplicationBuilder.Create(ClientID)
                .WithB2CAuthority(AuthoritySignInSignUp)
                .WithRedirectUri(RedirectUri ?? AppRedirectUri);
            if (HttpClientFactory != null) builder = builder.WithHttpClientFactory(HttpClientFactory);
            return builder.Build();
        });

        public static IPublicClientApplication AuthenticationClient
        {
            get { return authenticationClient.Value; }
        }

        public class ClaimRecord
        {
            public string AuthId { get; set; }
            public string AuthName { get; set; }
            public string AuthEmail { get; set; }
            public string IdentityProvider { get; set; }
            public bool NewUser { get; set; }
        }

        /// <summary>
        /// Returns null when the result, its principal or both id claims are missing. The oid claim
        /// wins over sub. The email is the first emails claim, else the email claim, and a missing
        /// idp claim is recorded as local.
        /// </summary>
        public static ClaimRecord GetClaimRecord(AuthenticationResult result)
        {
            ClaimsPrincipal user = result?.ClaimsPrincipal;
            if (user == null) return null;

            string authId = user.FindFirst("oid")?.Value ?? user.FindFirst("sub")?.Value;
            if (string.IsNullOrEmpty(authId)) return null;

            // A missing or unparsable newUser claim leaves newUser false; TryParse accepts True
            // and true alike.
            bool.TryParse(user.FindFirst("newUser")?.Value, out bool newUser);
            return new ClaimRecord
            {
                AuthId = authId,
                AuthName = user.FindFirst("name")?.Value,
                AuthEmail = user.FindAll("emails").Select(c => c.Value).FirstOrDefault() ?? user.FindFirst("email")?.Value,
                IdentityProvider = user.FindFirst("idp")?.Value ?? "local",
                NewUser = newUser
            };
        }
    }
}
