/*
 * Checks for, verifies and fetches installer updates. Check reads a JSON envelope from a fixed
 * HTTPS manifest without following redirects and passes it to Verify. Verify checks an RSA SHA-256
 * signature over the base64 payload against a public key embedded in the assembly. It then parses
 * the release fields and rejects bad versions, hashes that are not 64 characters, and URLs outside
 * the allowed download path. Download streams the installer to a .part file under size caps,
 * compares its SHA-256 with the signed hash, and renames it only on a match.
 */
using System;
using System.Net;
using System.Security.Cryptography;
using System.IO;
using System.Collections.Generic;
using System.Text;

namespace Melsavan.Connector
{
	/// <summary>
	/// Verify only checks that Sha256 is 64 characters long; Download compares it
	/// case-insensitively with a lowercase hex digest.
	/// </summary>
	public sealed class ReleaseInfo
	{
		public string Version { get; set; }
		public string Url { get; set; }
		public string Sha256 { get; set; }
		public string Notes { get; set; }
	}
	public static class Updates
	{
		public const string Current = Brand.Version;
		public const string Manifest = "https://www.melsavan3000.example/downloads/quatatec/aggiornamenti.json";
		public static ReleaseInfo Verify(string document)
		{
			Dictionary<string, object> envelope = Json.Read(document);
			// Both fields must be base64; a malformed value throws FormatException before any key
			// is loaded.
			byte[] payload = Convert.FromBase64String(Json.Text(envelope, "payload", ""));
			byte[] signature = Convert.FromBase64String(Json.Text(envelope, "signature", ""));
			string key;
			// The key is RSA XML text stored as an embedded resource, and a missing resource stops
			// verification.
			using (Stream stream = typeof(Updates).Assembly.GetManifestResourceStream("Melsavan.ReleasePublicKey"))
			{
				if (stream == null) throw new InvalidDataException("Chiave aggiornamenti non disponibile.");
				using (StreamReader reader = new StreamReader(stream)) key = reader.ReadToEnd();
			}
			using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
			{
				// Keeps the imported public key out of the machine's persistent key container.
				rsa.PersistKeyInCsp = false;
				rsa.FromXmlString(key);
				if (!rsa.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), signature)) throw new InvalidDataException("Firma dell’aggiornamento non valida.");
			}
			// The payload is decoded and parsed only after the signature matches, so every field
			// below comes from signed bytes.
			Dictionary<string, object> value = Json.Read(Encoding.UTF8.GetString(payload));
			ReleaseInfo info = new ReleaseInfo { Version = Json.Text(value, "version", ""), Url = Json.Text(value, "url", ""), Sha256 = Json.Text(value, "sha256", ""), Notes = Json.Text(value, "notes", "") };
			Version parsedVersion;
			// The version must parse as System.Version, as "1.0.3" does; Download relies on this
			// when it builds the file name.
			if (!Version.TryParse(info.Version, out parsedVersion) || info.Sha256.Length != 64) throw new InvalidDataException("Aggiornamento non valido.");
			Uri uri = new Uri(info.Url);
			// The download must stay on this one host over HTTPS, with no user info, under
			// /downloads/quatatec/ and ending in .exe, so even a validly signed payload cannot
			// point elsewhere.
			if (uri.Scheme != "https" || uri.Host != "www.melsavan3000.example" || uri.UserInfo != "" || !uri.AbsolutePath.StartsWith("/downloads/quatatec/", StringComparison.Ordinal) || !uri.AbsolutePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Destinazione dell’aggiornamento non autorizzata.");
			return info;
		}
		public static ReleaseInfo Check()
		{
			// This setting is process-wide, so it also applies to the later Download request.
			ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
			HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Manifest);
			request.Timeout = 10000;
			// Redirects come back as a non-OK status and are rejected below rather than followed.
			request.AllowAutoRedirect = false;
			request.UserAgent = "QuataTec/" + Current;
			using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
			{
				if (response.StatusCode != HttpStatusCode.OK) throw new IOException("Verifica aggiornamenti non disponibile.");
				using (Stream stream = response.GetResponseStream())
				using (StreamReader reader = new StreamReader(stream))
				{
					string document = reader.ReadToEnd();
					// The cap counts characters and is applied after the whole body has been read.
					if (document.Length > 100000) throw new InvalidDataException("Manifest aggiornamenti troppo grande.");
					return Verify(document);
				}
			}
		}
		public static string Download(ReleaseInfo release, Action<int> progress)
		{
			string target = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Melsavan3000", "ConnettoreEtichettatrice", "Updates");
			Directory.CreateDirectory(target);
			// For version "1.0.3" this gives MelsavanConnettore-1.0.3-Setup.exe; the URL is not
			// checked again here, so release should come from Verify.
			string path = Path.Combine(target, "MelsavanConnettore-" + new Version(release.Version) + "-Setup.exe");
			string temporary = path + ".part";
			HttpWebRequest request = (HttpWebRequest)WebRequest.Create(release.Url);
			request.Timeout = 30000;
			request.ReadWriteTimeout = 30000;
			request.AllowAutoRedirect = false;
			using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
			{
				// ContentLength is -1 when unknown, which passes this check; the loop enforces the
				// same 64,000,000-byte cap on the bytes actually read.
				if (response.StatusCode != HttpStatusCode.OK || response.ContentLength > 64000000) throw new IOException("Download aggiornamento non valido.");
				using (Stream input = response.GetResponseStream())
				using (FileStream output = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
				{
					byte[] buffer = new byte[32768];
					long total = 0; int read;
					while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
					{
						total += read;
						if (total > 64000000) throw new InvalidDataException("Aggiornamento troppo grande.");
						output.Write(buffer, 0, read);
						// Uses long arithmetic, so 16,000,000 of 64,000,000 bytes reports 25;
						// nothing is reported when the length is unknown.
						if (progress != null && response.ContentLength > 0) progress((int)(100L * total / response.ContentLength));
					}
					// Forces the data to disk before the file is reopened for hashing.
					output.Flush(true);
				}
			}
			string actual;
			using (SHA256 hash = SHA256.Create())
			using (FileStream input = File.OpenRead(temporary))
			{
				// Formats the digest as lowercase hex without dashes, so bytes 0A FF become
				// "0aff".
				actual = BitConverter.ToString(hash.ComputeHash(input)).Replace("-", "").ToLowerInvariant();
			}
			if (!String.Equals(actual, release.Sha256, StringComparison.OrdinalIgnoreCase))
			{
				// Deleting the mismatching file ensures that no unverified installer is left at
				// the .part path.
				File.Delete(temporary);
				throw new InvalidDataException("Il file scaricato non supera il controllo di integrità.");
			}
			// Replaces an earlier download of the same version, because File.Move throws if the
			// target already exists.
			if (File.Exists(path)) File.Delete(path);
			File.Move(temporary, path);
			return path;
		}
	}
}
