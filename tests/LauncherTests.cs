using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xunit;

public class LauncherTests
{
    static readonly Type Release = typeof(AlmeraLauncher).GetNestedType("Release", System.Reflection.BindingFlags.NonPublic);
    static readonly string Publisher = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "002_part", "publisher", "publisher.key");
    static string Root => Path.Combine(Sandbox.Data, "Programs", "AlmeraBrewery");

    static string Hash(byte[] data)
    {
        using var sha = SHA256.Create();
        return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "");
    }

    /// <summary>Signs a release text with openssl, as the launcher's build does.</summary>
    static byte[] Signed(string version, string hash, string key = null)
    {
        if (key == null) key = Publisher;
        else Process.Start("openssl", "genrsa -out \"" + key + "\" 2048").WaitForExit();
        var openssl = Process.Start(new ProcessStartInfo("openssl", "dgst -sha256 -sign \"" + key + "\"") { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true });
        openssl.StandardInput.BaseStream.Write(Encoding.ASCII.GetBytes(version + "\n" + hash), 0, version.Length + 1 + hash.Length);
        openssl.StandardInput.Close();
        using var signature = new MemoryStream();
        openssl.StandardOutput.BaseStream.CopyTo(signature);
        openssl.WaitForExit();
        return Encoding.ASCII.GetBytes(version + "\n" + hash + "\n" + Convert.ToBase64String(signature.ToArray()) + "\n");
    }

    static object Local() => Sandbox.Call(typeof(AlmeraLauncher), "Local");
    static string App(object release) => (string)Release.GetProperty("App").GetValue(release);
    static object Verify(byte[] text) => Sandbox.Call(Release, "Verify", text);
    static byte[] Bundled(string name) => (byte[])Sandbox.Call(typeof(AlmeraLauncher), "Resource", name);

    [Fact]
    public void BundledReleaseVerifiesAndIsExtracted()
    {
        if (Directory.Exists(Root)) Directory.Delete(Root, true);
        var release = Local();
        string app = App(release);
        Assert.Equal(Path.Combine(Root, "versions", "0.3.0.0", "Almera.exe"), app);
        Assert.Equal((string)Release.GetField("Hash").GetValue(release), Hash(File.ReadAllBytes(app)));
        Assert.Equal(File.ReadAllBytes(typeof(Brewery).Assembly.Location), File.ReadAllBytes(app));
    }

    [Fact]
    public void AlteredOrForeignReleaseTextIsRefused()
    {
        string[] lines = Encoding.ASCII.GetString(Bundled("release.txt")).Trim().Split('\n');
        Verify(Encoding.ASCII.GetBytes(string.Join("\n", lines)));
        for (int i = 0; i < 3; i++)
        {
            string[] altered = (string[])lines.Clone();
            altered[i] = i == 0 ? "0.3.0.9" : i == 1 ? new string('A', 64) : "A" + altered[2].Substring(1);
            Assert.Throws<InvalidDataException>(() => Verify(Encoding.ASCII.GetBytes(string.Join("\n", altered))));
        }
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

        File.WriteAllBytes(stored, Encoding.ASCII.GetBytes("altered app"));
        string bundled = Path.Combine(Root, "versions", "0.3.0.0", "Almera.exe");
        if (File.Exists(bundled)) File.Delete(bundled);
        Assert.Equal(bundled, App(Local()));
        Assert.True(File.Exists(bundled));

        string older = Path.Combine(Root, "versions", "0.2.0.0", "Almera.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(older));
        File.WriteAllBytes(older, newer);
        File.WriteAllBytes(pointer, Signed("0.2.0.0", Hash(newer)));
        Assert.Equal(bundled, App(Local()));
        File.Delete(pointer);
    }
}
