using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Xunit;

// The tests share environment variables (app data, the print on the glass), so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>A temp folder that holds the app data (XDG_DATA_HOME) and the stand-in reader's print file.</summary>
class Sandbox : IDisposable
{
    public readonly string Folder = Path.Combine(Path.GetTempPath(), "talverel-" + Guid.NewGuid().ToString("N"));
    public string Print { get { return Path.Combine(Folder, "print"); } }

    public Sandbox()
    {
        Directory.CreateDirectory(Folder);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Folder, "data"));
        Environment.SetEnvironmentVariable("ZK9500_PRINT", Print);
    }

    /// <summary>Puts a finger on the glass: the same name gives the same print.</summary>
    public void Place(string finger)
    {
        var bytes = new byte[400];
        new Random(finger.GetHashCode()).NextBytes(bytes);
        File.WriteAllBytes(Print, bytes);
    }

    public void Lift() { File.Delete(Print); }

    /// <summary>Polls every 200 ms until done answers true or the seconds run out.</summary>
    public static bool WaitFor(Func<bool> done, int seconds)
    {
        for (var clock = System.Diagnostics.Stopwatch.StartNew(); clock.Elapsed.TotalSeconds < seconds; System.Threading.Thread.Sleep(200))
            if (done()) return true;
        return done();
    }

    public virtual void Dispose()
    {
        try { Directory.Delete(Folder, true); } catch (Exception) { }
    }
}

/// <summary>Companion.Serve on a free loopback port with a real Station, paired by Pair().</summary>
sealed class Bridge : Sandbox
{
    public const string Trusted = "https://timecard.clinic.example";
    public readonly Station Station;
    public string Device = Guid.NewGuid().ToString(), Version = Guid.NewGuid().ToString();
    public byte[] Key = new byte[32];
    readonly HttpListener listener = new HttpListener();
    readonly Task serving;
    readonly string address;

    public Bridge()
    {
        Station = new Station(Path.Combine(Folder, "station.dpapi"));
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        address = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
        probe.Stop();
        listener.Prefixes.Add(address);
        listener.Start();
        serving = Companion.Serve(listener, Station);
        new Random().NextBytes(Key);
    }

    public string Code { get { return Device + "." + Version + "." + Encode(Key); } }

    public Dictionary<string, object> Pair()
    {
        return Ok("/pair", new Dictionary<string, object> { { "code", Code } });
    }

    /// <summary>Answers the status code and the JSON body.</summary>
    public Tuple<int, Dictionary<string, object>> Call(string path, object body = null, string origin = Trusted)
    {
        var request = (HttpWebRequest)WebRequest.Create(address + path.TrimStart('/'));
        request.Method = "POST";
        request.Timeout = 30000;
        if (origin != null) request.Headers["Origin"] = origin;
        byte[] data = Encoding.UTF8.GetBytes(body == null ? "" : new JavaScriptSerializer().Serialize(body));
        using (var stream = request.GetRequestStream()) stream.Write(data, 0, data.Length);
        HttpWebResponse response;
        try { response = (HttpWebResponse)request.GetResponse(); }
        catch (WebException ex) when (ex.Response != null) { response = (HttpWebResponse)ex.Response; }
        using (response)
        using (var reader = new StreamReader(response.GetResponseStream()))
            return Tuple.Create((int)response.StatusCode,
                new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(reader.ReadToEnd()));
    }

    /// <summary>A call that must answer 200.</summary>
    public Dictionary<string, object> Ok(string path, object body = null)
    {
        var answer = Call(path, body);
        Assert.True(answer.Item1 == 200, path + ": " + answer.Item1 + " " + new JavaScriptSerializer().Serialize(answer.Item2));
        return answer.Item2;
    }

    /// <summary>A call that must be refused with 400; answers the error message.</summary>
    public string Refused(string path, object body = null)
    {
        var answer = Call(path, body);
        Assert.Equal(400, answer.Item1);
        return (string)answer.Item2["error"];
    }

    /// <summary>The claims a ticket of this kind needs for this pairing; change them before Mint.</summary>
    public Dictionary<string, object> Claims(string kind, string employee = null, long generation = 1)
    {
        var claims = new Dictionary<string, object> {
            { "kind", kind }, { "device", Device }, { "key", Version }, { "id", Guid.NewGuid().ToString() },
            { "exp", DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 120 } };
        if (employee != null) { claims["employee"] = employee; claims["generation"] = generation; }
        return claims;
    }

    /// <summary>base64url(JSON).base64url(HMAC-SHA256(key, ticket context + payload)).</summary>
    public string Mint(Dictionary<string, object> claims)
    {
        string payload = Encode(Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(claims)));
        using (var hash = new HMACSHA256(Key))
            return payload + "." + Encode(hash.ComputeHash(Encoding.UTF8.GetBytes(
                "dalrenor/timecard/fingerprint/ticket/v1\n" + payload)));
    }

    public string Mac(string input)
    {
        using (var hash = new HMACSHA256(Key)) return Encode(hash.ComputeHash(Encoding.UTF8.GetBytes(input)));
    }

    public static string Encode(byte[] input)
    {
        return Convert.ToBase64String(input).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    public override void Dispose()
    {
        listener.Stop();
        Assert.True(serving.Wait(5000), "Serve did not end when the listener stopped.");
        base.Dispose();
    }
}
