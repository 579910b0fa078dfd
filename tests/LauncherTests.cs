/*
 * Checks how AlmeraLauncher picks the app to run from three sources: the signed release text
 * bundled as a resource, a release.txt pointer under the install root that names a stored version,
 * and an update fetched from an origin. Signed reproduces the signed text format with openssl and
 * the publisher key, or with a freshly generated key to make a foreign signature. Release is a
 * private nested type reached by reflection, and its App path and Hash field are compared against
 * files on disk. Serve acts as the origin behind https_proxy, so Check can download without
 * leaving the machine.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using Xunit;

public class LauncherTests
{
    public LauncherTests() { _ = Sandbox.Root; }

    /// <summary>
    /// Private nested type; its Verify, App and Hash are reached through reflection.
    /// </summary>
    static readonly Type Release = typeof(AlmeraLauncher).GetNestedType("Release", System.Reflection.BindingFlags.NonPublic);
    /// <summary>
    /// Publisher private key, found four levels up from the test output folder. Signatures made
    /// with it pass Verify.
    /// </summary>
    static readonly string Publisher = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "002_part", "publisher", "publisher.key");
    static string Root => Path.Combine(Sandbox.Data, "Programs", "AlmeraBrewery");

    static string Hash(byte[] data)
    {
        using var sha = SHA256.Create();
        // Uppercase hex with the dashes removed, 64 characters for SHA-256. This is the form the
        // second line of a release text holds.
        return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "");
    }

    /// <summary>Signs a release text with openssl, as the launcher's build does.</summary>
    static byte[] Signed(string version, string hash, string key = null)
    {
        // When a path is given, a new 2048-bit RSA key is generated there first, so the signature
        // comes from a key the launcher does not know.
        if (key == null) key = Publisher;
        else Process.Start("openssl", "genrsa -out \"" + key + "\" 2048").WaitForExit();
        var openssl = Process.Start(new ProcessStartInfo("openssl", "dgst -sha256 -sign \"" + key + "\"") { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true });
        // Only "version\nhash" is signed, with no trailing newline; the signature line is not part
        // of what is checked.
        byte[] payload = Encoding.ASCII.GetBytes(version + "\n" + hash);
        openssl.StandardInput.BaseStream.Write(payload, 0, payload.Length);
        // Closing stdin ends the input, so openssl writes the signature and exits.
        openssl.StandardInput.Close();
        using var signature = new MemoryStream();
        openssl.StandardOutput.BaseStream.CopyTo(signature);
        openssl.WaitForExit();
        // The release text is the version, the hash and the base64 signature, each on its own line
        // ending in \n.
        return Encoding.ASCII.GetBytes(version + "\n" + hash + "\n" + Convert.ToBase64String(signature.ToArray()) + "\n");
    }

    static object Local() => Sandbox.Call(typeof(AlmeraLauncher), "Local");
    static string App(object release) => (string)Release.GetProperty("App").GetValue(release);
    static object Verify(byte[] text) => Sandbox.Call(Release, "Verify", text);
    static byte[] Bundled(string name) => (byte[])Sandbox.Call(typeof(AlmeraLauncher), "Resource", name);

    [Fact]
    public void BundledReleaseVerifiesAndIsExtracted()
    {
        // With no install root, Local has to extract the bundled copy.
        if (Directory.Exists(Root)) Directory.Delete(Root, true);
        var release = Local();
        string app = App(release);
        Assert.Equal(Path.Combine(Root, "versions", "0.3.0.0", "Almera.exe"), app);
        Assert.Equal((string)Release.GetField("Hash").GetValue(release), Hash(File.ReadAllBytes(app)));
        // The extracted file is the assembly under test, byte for byte.
        Assert.Equal(File.ReadAllBytes(typeof(Brewery).Assembly.Location), File.ReadAllBytes(app));
    }

    [Fact]
    public void AlteredOrForeignReleaseTextIsRefused()
    {
        string[] lines = Encoding.ASCII.GetString(Bundled("release.txt")).Trim().Split('\n');
        // The untouched text verifies without throwing.
        Verify(Encoding.ASCII.GetBytes(string.Join("\n", lines)));
        for (int i = 0; i < 3; i++)
        {
            string[] altered = (string[])lines.Clone();
            // Index 0 gets another version, index 1 a hash of 64 A's, and index 2 has its first
            // signature character set to A. Each change alone must fail verification.
            altered[i] = i == 0 ? "0.3.0.9" : i == 1 ? new string('A', 64) : "A" + altered[2].Substring(1);
            Assert.Throws<InvalidDataException>(() => Verify(Encoding.ASCII.GetBytes(string.Join("\n", altered))));
        }
        // The correct version and hash signed with a fresh key are refused too.
        Assert.Throws<InvalidDataException>(() => Verify(Signed(lines[0], lines[1], Path.Combine(Sandbox.Root, "other.key"))));
    }

    [Fact]
    public void PointerToANewerReleaseIsUsedAndAnOlderOrAlteredOneIgnored()
    {
        byte[] newer = Encoding.ASCII.GetBytes("newer app");
        string pointer = Path.Combine(Root, "release.txt");
        string stored = Path.Combine(Root, "versions", "0.3.0.5", "Almera.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(stored));
        File.WriteAllBytes(stored, newer);
        File.WriteAllBytes(pointer, Signed("0.3.0.5", Hash(newer)));
        Assert.Equal(stored, App(Local()));

        // Altering the stored file breaks the hash match, so Local falls back to the bundled
        // release and extracts it again, since it was deleted.
        File.WriteAllBytes(stored, Encoding.ASCII.GetBytes("altered app"));
        string bundled = Path.Combine(Root, "versions", "0.3.0.0", "Almera.exe");
        if (File.Exists(bundled)) File.Delete(bundled);
        Assert.Equal(bundled, App(Local()));
        Assert.True(File.Exists(bundled));

        string older = Path.Combine(Root, "versions", "0.2.0.0", "Almera.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(older));
        File.WriteAllBytes(older, newer);
        // A correctly signed pointer to an older version is ignored in favour of the bundled one.
        File.WriteAllBytes(pointer, Signed("0.2.0.0", Hash(newer)));
        Assert.Equal(bundled, App(Local()));
        // Removed so later tests start without a pointer.
        File.Delete(pointer);
    }

    /// <summary>
    /// The update origin for one test: a local proxy that takes CONNECT, ends TLS with a throwaway
    /// certificate and answers each GET from files.
    /// </summary>
    static void Serve(TcpListener listener, X509Certificate2 certificate, Dictionary<string, byte[]> files)
    {
        // Reads one byte at a time up to the blank line that ends the headers, or to the end of
        // the stream.
        string Head(Stream stream)
        {
            var head = new StringBuilder();
            while (!head.ToString().EndsWith("\r\n\r\n")) { int b = stream.ReadByte(); if (b < 0) break; head.Append((char)b); }
            return head.ToString();
        }
        // Runs until listener.Stop makes AcceptTcpClient throw; the catch clauses below end the
        // loop quietly.
        try
        {
            while (true)
            {
                // Connections are served one after another, and each gets a single reply before it
                // is closed.
                using var client = listener.AcceptTcpClient();
                var plain = client.GetStream();
                // The CONNECT request is read and discarded; its target is not checked.
                Head(plain);
                byte[] established = Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n");
                plain.Write(established, 0, established.Length);
                using var tls = new SslStream(plain);
                tls.AuthenticateAsServer(certificate);
                // The path is the second word of the GET line inside the tunnel.
                string path = Head(tls).Split(' ')[1];
                byte[] body = files.TryGetValue(path, out var found) ? found : new byte[0];
                // Unknown paths get 404 with an empty body. Content-Length plus Connection: close
                // mark this as the only reply.
                byte[] head = Encoding.ASCII.GetBytes((found == null ? "HTTP/1.1 404 Not Found" : "HTTP/1.1 200 OK") + "\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
                tls.Write(head, 0, head.Length);
                tls.Write(body, 0, body.Length);
            }
        }
        catch (SocketException) { }
        catch (ObjectDisposedException) { }
    }

    [Fact]
    public void UpdateStoresANewerSignedReleaseFromTheOrigin()
    {
        string folder = Path.Combine(Sandbox.Root, "origin");
        Directory.CreateDirectory(folder);
        // Makes a one-day self-signed certificate for almera-app.example, packs it as o.pfx with
        // SHA1-3DES PBE, and has cert-sync add c.pem to the user store.
        Process.Start(new ProcessStartInfo("sh", "-c \"openssl req -x509 -newkey rsa:2048 -nodes -keyout k.pem -out c.pem -days 1 -subj /CN=almera-app.example -addext subjectAltName=DNS:almera-app.example && openssl pkcs12 -export -inkey k.pem -in c.pem -out o.pfx -passout pass:o -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1 && cert-sync --quiet --user c.pem\"") { WorkingDirectory = folder, UseShellExecute = false }).WaitForExit();
        byte[] app = Encoding.ASCII.GetBytes("update app"), text = Signed("0.3.1.0", Hash(app));
        // Port 0 lets the system choose a free port, which is read back for https_proxy.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var certificate = new X509Certificate2(Path.Combine(folder, "o.pfx"), "o");
        // The origin serves release.txt and the app under app-<version>/; anything else gets 404.
        new Thread(() => Serve(listener, certificate, new Dictionary<string, byte[]> { ["/release.txt"] = text, ["/app-0.3.1.0/Almera.exe"] = app })) { IsBackground = true }.Start();
        // The launcher's client reaches the origin through https_proxy, and trusts the
        // certificate once cert-sync has put it in the sandboxed user store.
        Environment.SetEnvironmentVariable("https_proxy", "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port);
        try
        {
            // Check starts from the local release and returns the newer one it stored.
            var latest = Sandbox.Call(typeof(AlmeraLauncher), "Check", Local());
            Assert.Equal(Path.Combine(Root, "versions", "0.3.1.0", "Almera.exe"), App(latest));
            Assert.Equal(app, File.ReadAllBytes(App(latest)));
            // The downloaded release text becomes the new pointer, unchanged.
            Assert.Equal(text, File.ReadAllBytes(Path.Combine(Root, "release.txt")));
            // A second Check from the latest release finds nothing newer and returns the same
            // object.
            Assert.Same(latest, Sandbox.Call(typeof(AlmeraLauncher), "Check", latest));
        }
        finally
        {
            // Cleared so no other test goes through the proxy. The pointer is deleted so later
            // Local calls see only the bundled release.
            Environment.SetEnvironmentVariable("https_proxy", null);
            listener.Stop();
            File.Delete(Path.Combine(Root, "release.txt"));
        }
    }
}
