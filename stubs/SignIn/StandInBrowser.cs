// Stand-in for the phone's browser on the Azure AD B2C pages: an xdg-open that posts MSAL's loopback redirect (form_post).
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Microsoft.Identity.Client;

namespace SignIn
{
    public static class StandInBrowser
    {
        // $1 = the authorize URL; it tells the device (B2C_STANDIN_DEVICE) when its pages open over the app and when they return.
        // B2C_STANDIN_BROWSER: ok (signs in), cancel (user backs out), forgot (user taps "Forgot your password?"
        // on any policy but a password-reset one). Bash /dev/tcp, with retries: MSAL starts its listener after the browser.
        const string Script = """
            #!/bin/bash
            q="${1#*\?}"
            param() { local v; v=$(tr '&' '\n' <<<"$q" | sed -n "s/^$1=//p" | head -n1); v=${v//+/ }; printf '%b' "${v//%/\\x}"; }
            redirect=$(param redirect_uri); state=$(param state)
            policy=$(sed -n 's#^https://[^/]*/tfp/[^/]*/\([^/?]*\).*#\1#p' <<<"$1"); policy=${policy,,}
            device() { [ -n "$B2C_STANDIN_DEVICE" ] && (exec 4<>"/dev/tcp/${B2C_STANDIN_DEVICE%:*}/${B2C_STANDIN_DEVICE##*:}" && printf '%s\n' "$1" >&4 && read -r -t 30 _ <&4) 2>/dev/null; }
            device "open $policy"
            mode=${B2C_STANDIN_BROWSER:-ok}
            [[ $mode == forgot && ( $policy == *reset* || $policy == *password* ) ]] && mode=ok
            case "$mode" in
              cancel) body="error=access_denied&error_subcode=cancel&state=$state" ;;
              forgot) body="error=access_denied&error_description=AADB2C90118%3a+The+user+has+forgotten+their+password.&state=$state" ;;
              *)      body="code=standin-$(date +%s%N)&state=$state" ;;
            esac
            device return
            hostport=${redirect#http://}; hostport=${hostport%%/*}; port=${hostport##*:}
            # .NET's HttpListener can fail on a connection that comes while it starts: post once it listens
            hex=$(printf '%04X' "$port")
            for i in $(seq 200); do cat /proc/net/tcp /proc/net/tcp6 2>/dev/null | awk -v p=":$hex" '$2 ~ p"$" && $4 == "0A" { f = 1 } END { exit !f }' && break; sleep 0.05; done
            sleep 0.1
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

        // set by the device: the browser's pages open over the app (true, with the policy) or return to it (false); the browser waits for it
        public static Action<bool, string> BrowserShown;
        static TcpListener deviceLink;

        // installs the browser and the token endpoint for the device in deviceDataFolder; the device hands the factory to the app
        public static IMsalHttpClientFactory Install(string deviceDataFolder)
        {
            string folder = Path.Combine(Path.GetFullPath(deviceDataFolder), "b2c-standin");
            StandInBrowser.Install(Path.Combine(folder, "bin"));
            ListenForBrowser();
            return new StandInHttpClientFactory(new StandInB2CHandler(Path.Combine(folder, "users.txt")));
        }

        static void ListenForBrowser()
        {
            if (deviceLink != null) return;
            deviceLink = new TcpListener(IPAddress.Loopback, 0);
            deviceLink.Start();
            var endPoint = (IPEndPoint)deviceLink.LocalEndpoint;
            Environment.SetEnvironmentVariable("B2C_STANDIN_DEVICE", endPoint.Address + ":" + endPoint.Port);
            new Thread(() =>
            {
                while (true)
                {
                    try
                    {
                        using var client = deviceLink.AcceptTcpClient();
                        var stream = client.GetStream();
                        string[] line = (new StreamReader(stream).ReadLine() ?? "").Split(' ', 2);
                        BrowserShown?.Invoke(line[0] == "open", line.Length > 1 ? line[1] : null);
                        stream.Write("ok\n"u8);
                    }
                    catch (Exception)
                    {
                    }
                }
            }) { IsBackground = true, Name = "b2c-browser-link" }.Start();
        }
    }
}
