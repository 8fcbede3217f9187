// Stand-in for the phone's browser on the Azure AD B2C pages: an xdg-open that posts MSAL's loopback redirect (form_post).
using System;
using System.IO;
using Microsoft.Identity.Client;

namespace SignIn
{
    public static class StandInBrowser
    {
        // $1 = the authorize URL; B2C_STANDIN_BROWSER: ok (signs in), cancel (user backs out), forgot (user taps "Forgot your password?"
        // on any policy but a password-reset one). Bash /dev/tcp, with retries: MSAL starts its listener after the browser.
        const string Script = """
            #!/bin/bash
            q="${1#*\?}"
            param() { local v; v=$(tr '&' '\n' <<<"$q" | sed -n "s/^$1=//p" | head -n1); v=${v//+/ }; printf '%b' "${v//%/\\x}"; }
            redirect=$(param redirect_uri); state=$(param state)
            policy=$(sed -n 's#^https://[^/]*/tfp/[^/]*/\([^/?]*\).*#\1#p' <<<"$1"); policy=${policy,,}
            mode=${B2C_STANDIN_BROWSER:-ok}
            [[ $mode == forgot && ( $policy == *reset* || $policy == *password* ) ]] && mode=ok
            case "$mode" in
              cancel) body="error=access_denied&error_subcode=cancel&state=$state" ;;
              forgot) body="error=access_denied&error_description=AADB2C90118%3a+The+user+has+forgotten+their+password.&state=$state" ;;
              *)      body="code=standin-$(date +%s%N)&state=$state" ;;
            esac
            hostport=${redirect#http://}; hostport=${hostport%%/*}; port=${hostport##*:}
            for i in $(seq 200); do
              if (exec 3<>"/dev/tcp/localhost/$port" &&
                  printf 'POST / HTTP/1.1\r\nHost: %s\r\nContent-Type: application/x-www-form-urlencoded\r\nContent-Length: %d\r\nConnection: close\r\n\r\n%s' "$hostport" "${#body}" "$body" >&3 &&
                  read -r -t 10 status <&3) 2>/dev/null; then exit 0; fi
              sleep 0.05
            done
            exit 1

            """;

        public static void Install(string dir)
        {
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, "xdg-open");
            File.WriteAllText(path, Script);
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute |
                UnixFileMode.GroupRead | UnixFileMode.GroupExecute | UnixFileMode.OtherRead | UnixFileMode.OtherExecute);
            string pathVar = Environment.GetEnvironmentVariable("PATH") ?? "";
            if (!pathVar.StartsWith(dir + ":")) Environment.SetEnvironmentVariable("PATH", dir + ":" + pathVar);
            Environment.SetEnvironmentVariable("SUDO_USER", null);
        }
    }

    public static class SignInStandIn
    {
        public const string RedirectUri = "http://localhost";

        // installs the browser and the token endpoint for the device in deviceDataFolder; the device hands the factory to the app
        public static IMsalHttpClientFactory Install(string deviceDataFolder)
        {
            string folder = Path.Combine(Path.GetFullPath(deviceDataFolder), "b2c-standin");
            StandInBrowser.Install(Path.Combine(folder, "bin"));
            return new StandInHttpClientFactory(new StandInB2CHandler(Path.Combine(folder, "users.txt")));
        }
    }
}
