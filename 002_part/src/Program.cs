/*
 * Installs a copy of the running executable under the user's local application data folder, adds
 * desktop and Start menu shortcuts, then starts a verified application build. A release record is
 * three lines: a four-part version, the uppercase SHA-256 hex of the build, and a base64 RSA
 * signature over the first two lines, checked against an embedded certificate. Main holds a named
 * mutex while it resolves the local release, asks the server for a newer signed one, and launches
 * whichever it settles on. Files are written to a temporary file first, then moved or replaced.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Diagnostics;
using System.Threading;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

internal static class AlmeraLauncher
{
	private const string Product = "Косулинская пивоварня";
	private const string Origin = "https://almera-app.example/";
	private static readonly string Root = Path.Combine(
		Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
		"Programs",
		"AlmeraBrewery");
	private static string Installed
	{
		get { return Path.Combine(Root, "AlmeraStart.exe"); }
	}
	/// <summary>
	/// Each version's build is stored in its own folder under Root, so builds of different versions
	/// never overwrite each other.
	/// </summary>
	private sealed class Release
	{
		public Version Version;
		public string Hash;
		public string App
		{
			get
			{
				return Path.Combine(
					Root,
					"versions",
					Version.ToString(),
					"Almera.exe");
			}
		}
		public static Release Verify(byte[] bytes)
		{
			// Only '\n' separates lines, so a CRLF record leaves '\r' on the first two lines and
			// fails the checks below.
			string[] lines = Encoding.ASCII.GetString(bytes).Trim().Split('\n');
			Version version;
			if (lines.Length != 3 ||
				!Version.TryParse(lines[0], out version) ||
				version.Revision < 0 ||
				version.ToString() != lines[0] ||
				!Regex.IsMatch(lines[1], "^[A-F0-9]{64}$"))
			{
				throw new InvalidDataException();
			}
			// The signature covers exactly the version and hash lines joined by "\n".
			byte[] payload = Encoding.ASCII.GetBytes(lines[0] + "\n" + lines[1]);
			using (X509Certificate2 trust = new X509Certificate2(
				Resource("publisher.cer")))
			using (RSA key = trust.GetRSAPublicKey())
			{
				bool trusted = key.VerifyData(
					payload,
					Convert.FromBase64String(lines[2]),
					HashAlgorithmName.SHA256,
					RSASignaturePadding.Pkcs1);
				if (!trusted) throw new InvalidDataException();
			}
			return new Release { Version = version, Hash = lines[1] };
		}
		public bool Matches(byte[] data)
		{
			using (SHA256 hasher = SHA256.Create())
			{
				// BitConverter gives dash-separated uppercase pairs, so stripping the dashes
				// yields the 64-character form that Verify accepts.
				return BitConverter.ToString(hasher.ComputeHash(data)).Replace("-", "") == Hash;
			}
		}
		public void Store(byte[] app)
		{
			if (!Matches(app)) throw new InvalidDataException();
			Directory.CreateDirectory(Path.GetDirectoryName(App));
			// An existing file whose hash already matches is left untouched.
			if (!File.Exists(App) || !Matches(File.ReadAllBytes(App))) Save(App, app);
		}
	}
	private static byte[] Resource(string name)
	{
		using (Stream source = Assembly.GetExecutingAssembly()
			.GetManifestResourceStream(name))
		using (MemoryStream target = new MemoryStream())
		{
			source.CopyTo(target);
			return target.ToArray();
		}
	}
	private static void Shortcut(Environment.SpecialFolder folder)
	{
		dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
		dynamic link = shell.CreateShortcut(Path.Combine(
			Environment.GetFolderPath(folder),
			Product + ".lnk"));
		link.TargetPath = Installed;
		// ",0" selects the first icon inside the installed executable.
		link.IconLocation = Installed + ",0";
		link.WorkingDirectory = Root;
		link.Description = Product;
		link.Save();
	}

	private static void Save(string path, byte[] bytes)
	{
		// The unique temporary name sits beside the target, so Replace or Move stays on one
		// volume. The finally block removes the temporary file if a step fails.
		string staging = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
		try
		{
			File.WriteAllBytes(staging, bytes);
			if (File.Exists(path)) File.Replace(staging, path, null);
			else File.Move(staging, path);
		}
		finally
		{
			if (File.Exists(staging)) File.Delete(staging);
		}
	}

	private static Release Local()
	{
		// A saved pointer wins only if it verifies, is not older than the embedded baseline, and
		// its build's hash matches. Any error falls back to the baseline.
		Release baseline = Release.Verify(Resource("release.txt"));
		string pointer = Path.Combine(Root, "release.txt");
		if (File.Exists(pointer))
		{
			try
			{
				Release release = Release.Verify(File.ReadAllBytes(pointer));
				if (release.Version >= baseline.Version &&
					File.Exists(release.App) &&
					release.Matches(File.ReadAllBytes(release.App)))
				{
					return release;
				}
			}
			catch (Exception) { }
		}
		baseline.Store(Resource("brewery.exe"));
		return baseline;
	}

	private static Release Check(Release current)
	{
		using (HttpClientHandler httpHandler = new HttpClientHandler())
		{
			httpHandler.AllowAutoRedirect = false;
			httpHandler.UseCookies = false;
			using (HttpClient http = new HttpClient(httpHandler))
			{
				http.Timeout = TimeSpan.FromSeconds(5);
				// Each response is capped at 8 MiB.
				http.MaxResponseContentBufferSize = 8 * 1024 * 1024;
				byte[] metaBytes = http.GetByteArrayAsync(Origin + "release.txt").GetAwaiter().GetResult();
				Release latest = Release.Verify(metaBytes);
				if (latest.Version <= current.Version) return current;
				latest.Store(http.GetByteArrayAsync(Origin + "app-" + latest.Version + "/Almera.exe")
					.GetAwaiter().GetResult());
				// The pointer is saved only after the new build is stored.
				Save(Path.Combine(Root, "release.txt"), metaBytes);
				return latest;
			}
		}
	}

	[STAThread]
	private static void Main()
	{
		try
		{
			Directory.CreateDirectory(Root);
			using (Mutex startup = new Mutex(false, "Local\\AlmeraBreweryRelease"))
			{
				try
				{
					// The instance exits after waiting 20 seconds for another instance. An
					// abandoned mutex still counts as acquired.
					if (!startup.WaitOne(TimeSpan.FromSeconds(20))) return;
				}
				catch (AbandonedMutexException) { }
				try
				{
					if (!string.Equals(Application.ExecutablePath, Installed,
						StringComparison.OrdinalIgnoreCase))
					{
						Save(Installed, File.ReadAllBytes(Application.ExecutablePath));
						Shortcut(Environment.SpecialFolder.DesktopDirectory);
						Shortcut(Environment.SpecialFolder.Programs);
					}
					Release release = Local();
					// On any update failure, the local release is launched.
					try { release = Check(release); }
					catch (Exception) { }
					Process.Start(release.App);
				}
				finally { startup.ReleaseMutex(); }
			}
		}
		catch (Exception)
		{
			MessageBox.Show("Не удалось открыть проверенный выпуск. Повторите установку из папки пивоварни.",
				Product);
		}
	}
}
