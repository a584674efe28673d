/*
 * Runs a loopback HTTP bridge that the Time Card page calls, and the one-time Windows setup it
 * needs. Listen starts the listener, and Serve hands each request to Answer on its own pool task.
 * Answer checks the Origin, answers CORS preflights, and sends everything else through Body and
 * Route to ComputerIdentity or Station. Every outcome becomes a JSON body with a status code.
 * ConfigureWindows runs elevated and uses Step to reserve Address and install the driver.
 * MarkWindowsReady then writes the ready file, and WindowsReady compares against it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

/// <summary>The scanner bridge that the Time Card page calls on this computer, and the setup
/// steps that go with it.</summary>
internal static class Companion
{
    /// <summary>
    /// Listen registers this exact prefix and ConfigureWindows reserves it for the user, so
    /// changing it here changes both. Clients must call this address exactly, port included.
    /// </summary>
    internal const string Address = "http://127.0.0.1:47615/";

    static string ReadyFile
    {
        get { return Path.Combine(KioskApp.AppRoot, "windows-ready.txt"); }
    }

    /// <summary>
    /// On Windows, Start fails for a user who is not an administrator unless the URL reservation
    /// from ConfigureWindows is in place.
    /// </summary>
    internal static HttpListener Listen()
    {
        var listener = new HttpListener();
        listener.Prefixes.Add(Address);
        listener.Start();
        return listener;
    }

    /// <summary>Accepts requests until the listener stops. Each request is answered on its own
    /// task, so one that waits on the reader does not hold up the others; Station serializes
    /// its own work.</summary>
    internal static async Task Serve(HttpListener listener, Station station)
    {
        // The loop ends only when the listener is no longer listening. Any other accept failure
        // escapes the filter and faults Serve.
        while (true) {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync().ConfigureAwait(false); }
            catch (Exception) when (!listener.IsListening) { return; }
            // Answer catches its own failures, so the discarded task is not awaited.
            _ = Task.Run(() => Answer(context, station));
        }
    }

    static void Answer(HttpListenerContext context, Station station)
    {
        HttpListenerRequest request = context.Request;
        HttpListenerResponse response = context.Response;
        // A missing Origin header gives null, which IsTrusted refuses; the tests expect 403 for
        // it.
        string origin = request.Headers["Origin"];
        string path = request.Url.AbsolutePath;
        int status = 200;
        object result = null;
        try {
            if (!KioskApp.IsTrusted(origin)) {
                status = 403;
                result = new { ok = false, error = "This address may not use the scanner." };
            } else {
                // The caller's own origin is echoed rather than a wildcard, and Vary keeps caches
                // from reusing the answer for another origin.
                response.AddHeader("Access-Control-Allow-Origin", origin);
                response.AddHeader("Vary", "Origin");
                // A preflight gets 204 and leaves result null, so no body is written.
                if (request.HttpMethod == "OPTIONS") {
                    status = 204;
                    response.AddHeader("Access-Control-Allow-Methods", "GET, POST, OPTIONS");
                    response.AddHeader("Access-Control-Allow-Headers", "Content-Type");
                    // Browsers send this header before a page reaches a private-network address,
                    // and the grant is given only when asked for.
                    if (request.Headers["Access-Control-Request-Private-Network"] == "true")
                        response.AddHeader("Access-Control-Allow-Private-Network", "true");
                } else result = Route(path, Body(request), station, ref status);
            }
        } catch (StationException ex) {
            // Station refusals become 400 with their message and code, such as NO_FINGERPRINT.
            status = 400;
            result = new { ok = false, error = ex.Message, code = ex.Code };
        } catch (Exception ex) {
            // The full exception goes only to the log; the caller gets a generic 500.
            KioskApp.Log("Scanner request " + path + " failed: " + ex);
            status = 500;
            result = new { ok = false, error = "The scanner connection had a problem. Try again, or restart the computer." };
        }
        // Sending can fail when the caller has gone away, so a failure here is only logged.
        try {
            response.StatusCode = status;
            if (result != null) {
                byte[] data = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(result));
                response.ContentType = "application/json; charset=utf-8";
                response.ContentLength64 = data.Length;
                response.OutputStream.Write(data, 0, data.Length);
            }
            response.Close();
        } catch (Exception ex) { KioskApp.Log("Scanner answer " + path + " was not sent: " + ex.Message); }
    }

    /// <summary>
    /// Reads the whole body as UTF-8. Text that is blank or only whitespace gives an empty
    /// dictionary. Malformed JSON throws, and Answer turns that into a 500.
    /// </summary>
    static Dictionary<string, string> Body(HttpListenerRequest request)
    {
        string text;
        using (var reader = new StreamReader(request.InputStream, Encoding.UTF8)) text = reader.ReadToEnd();
        return text.Trim().Length == 0 ? new Dictionary<string, string>()
            : new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(text);
    }

    /// <summary>
    /// Paths are matched exactly and case-sensitively. Status changes only for an unknown path
    /// (404); every other return keeps the 200 that Answer set.
    /// </summary>
    static object Route(string path, Dictionary<string, string> body, Station station, ref int status)
    {
        string value;
        switch (path) {
            case "/identity": return ComputerIdentity.Describe();
            case "/sign": return ComputerIdentity.Sign(body);
            case "/pairing-proof": return new { ok = true, signature = ComputerIdentity.SignProof(body, true) };
            case "/pair":
                body.TryGetValue("code", out value);
                // A missing code is passed on as an empty string.
                station.Pair(value ?? "");
                return new { ok = true };
            case "/status": return station.Status();
            case "/scanner": return station.ScannerStatus();
            case "/listen": case "/match": case "/enroll": case "/remove":
                // A missing ticket reaches Station.Run as null; the path is passed too, so Run
                // knows which action was asked for.
                body.TryGetValue("ticket", out value);
                return station.Run(path, value);
            case "/roster-key": case "/roster-capture": case "/roster-cancel": case "/roster-import":
                return station.RunRoster(path, body);
            default:
                status = 404;
                return new { ok = false, error = "Unknown scanner request." };
        }
    }

    /// <summary>Copies every file of the extracted package, with its sub-folders, over the app
    /// folder.</summary>
    internal static void CopyPackage(string source, string target)
    {
        // The separator is normalized so that Substring leaves the relative path. For example,
        // source C:\pkg becomes C:\pkg\, and C:\pkg\Driver\a.inf maps to target\Driver\a.inf.
        source = Path.GetFullPath(source).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories)) {
            string copy = Path.Combine(target, file.Substring(source.Length));
            Directory.CreateDirectory(Path.GetDirectoryName(copy));
            // Existing files are overwritten. Files in the target that are not in the package are
            // left alone.
            File.Copy(file, copy, true);
        }
    }

    /// <summary>True when the administrator step finished for this user and this app folder.</summary>
    internal static bool WindowsReady(string userSid, string target)
    {
        // The text must equal exactly what MarkWindowsReady writes: the SID, a newline, then the
        // folder, with no trailing newline. A different user, a moved folder or any read error
        // gives false.
        try { return File.Exists(ReadyFile) && File.ReadAllText(ReadyFile) == userSid + "\n" + target; }
        catch (Exception) { return false; }
    }

    internal static void MarkWindowsReady(string userSid, string target)
    {
        // WriteAllText does not create folders, so AppRoot is made first.
        Directory.CreateDirectory(KioskApp.AppRoot);
        File.WriteAllText(ReadyFile, userSid + "\n" + target);
    }

    /// <summary>Runs elevated: reserves the bridge's address for the user and installs the scanner
    /// driver. The exit code adds 2 when the reservation failed and 4 when the driver failed.</summary>
    internal static int ConfigureWindows(string userSid)
    {
        // Bit flags, so both steps failing returns 2 | 4 = 6, and 0 means both succeeded.
        int result = 0;
        // Any older reservation goes first, so a rerun can add it again.
        Step("netsh", "http delete urlacl url=" + Address);
        // The SDDL ACE A;;GX;;;SID grants that account generic execute on the URL, which lets it
        // register the prefix without elevation.
        if (Step("netsh", "http add urlacl url=" + Address + " sddl=D:(A;;GX;;;" + userSid + ")") != 0)
            result |= 2;
        // The driver is taken from the executable's own folder, not from AppRoot.
        string driver = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Driver", "zkusbdevices.inf");
        // 3010 means the driver is installed and Windows wants a restart.
        int code = Step("pnputil", "/add-driver \"" + driver + "\" /install");
        // A Step result of -1, meaning the program never started, also counts as a failure.
        if (code != 0 && code != 3010) result |= 4;
        KioskApp.Log("Windows setup for " + userSid + " finished with code " + result + ".");
        return result;
    }

    static int Step(string program, string arguments)
    {
        try {
            using (Process step = Process.Start(new ProcessStartInfo(program, arguments) {
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true })) {
                // Output is read to the end before WaitForExit, so a full pipe buffer cannot stall
                // the child while this side waits for it. Standard error is not redirected.
                string output = step.StandardOutput.ReadToEnd().Trim();
                step.WaitForExit();
                KioskApp.Log(program + " " + arguments + " gave " + step.ExitCode + ". " + output);
                return step.ExitCode;
            }
        } catch (System.ComponentModel.Win32Exception ex) {
            KioskApp.Log(program + " could not run: " + ex.Message);
            // Only a failure to start the program maps to -1. The exit code of a program that ran
            // is returned as is.
            return -1;
        }
    }
}
