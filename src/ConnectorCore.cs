/*
 * Holds the connector's local model and storage: printer status from the Windows spooler, JSON
 * helpers over JavaScriptSerializer, settings for shops and shared printers, and a journal of
 * received print jobs. LocalStore loads settings.json and the DPAPI-protected journal.dat once, at
 * construction. After that, every public method runs under one lock, and each save rewrites a
 * whole file through a temporary-file swap. Begin records a job before it is printed and Update
 * moves it through statuses until it is acked. A job id already in the journal for the same
 * connection is refused rather than printed again. Shop tokens are stored encrypted for the
 * current Windows user.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace Melsavan.Connector {
  /// <summary>
  /// Snapshot of a printer as the spooler reports it. Available says whether work can be sent,
  /// Status is a short code and Message is Italian text for display.
  /// </summary>
  public sealed class PrinterHealth {
    public bool Available { get; set; }
    public string Status { get; set; }
    public string Message { get; set; }
    [System.Runtime.InteropServices.DllImport("winspool.drv", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)] static extern bool OpenPrinter(string name, out IntPtr handle, IntPtr defaults);
    [System.Runtime.InteropServices.DllImport("winspool.drv", SetLastError = true)] static extern bool GetPrinter(IntPtr handle, uint level, IntPtr buffer, uint size, out uint needed);
    [System.Runtime.InteropServices.DllImport("winspool.drv", SetLastError = true)] static extern bool ClosePrinter(IntPtr handle);
    /// <summary>
    /// Opens the printer and calls GetPrinter at level 6 twice: the first call only asks for the
    /// needed size, and the second fills a buffer of that size, whose first 32-bit value is read as
    /// flags. A failed open reports offline. A size under 4 or over 4096 bytes, or a failed second
    /// call, reports unknown. The handle and the buffer are released in nested finally blocks on
    /// every return path.
    /// </summary>
    public static PrinterHealth Read(string name) {
      IntPtr h; if (!OpenPrinter(name, out h, IntPtr.Zero)) return new PrinterHealth { Available = false, Status = "offline", Message = "Stampante non disponibile in Windows" };
      try { uint needed; GetPrinter(h, 6, IntPtr.Zero, 0, out needed); if (needed < 4 || needed > 4096) return new PrinterHealth { Available = false, Status = "unknown", Message = "Stato Windows non leggibile" }; IntPtr buffer = System.Runtime.InteropServices.Marshal.AllocHGlobal((int)needed); try {
        if (!GetPrinter(h, 6, buffer, needed, out needed)) return new PrinterHealth { Available = false, Status = "unknown", Message = "Stato Windows non leggibile" };
        uint attrs = (uint)System.Runtime.InteropServices.Marshal.ReadInt32(buffer);
        // The checks below run in priority order: offline, then paused, then paper, then the
        // attention group. For example, flags 0x82 report offline, not error. The working bits are
        // looked at only when none of those are set; busy still counts as available.
        const uint paused=0x1, error=0x2, offline=0x80, paper=0x10, attention=error|0x4u|0x8u|0x1000u|0x100000u|0x200000u|0x400000u, working=0x00000400|0x00000200;
        if ((attrs & offline) != 0) return new PrinterHealth { Available=false, Status="offline", Message="Non in linea secondo Windows" };
        if ((attrs & paused) != 0) return new PrinterHealth { Available=false, Status="paused", Message="Stampante sospesa in Windows" };
        if ((attrs & paper) != 0) return new PrinterHealth { Available=false, Status="paper", Message="Etichette o carta esaurite" };
        if ((attrs & attention) != 0) return new PrinterHealth { Available=false, Status="error", Message="Errore segnalato dal driver Windows" };
        if ((attrs & working) != 0) return new PrinterHealth { Available=true, Status="busy", Message="Windows sta elaborando una stampa" };
        return new PrinterHealth { Available=true, Status="ready", Message="Disponibile secondo il driver Windows" };
      } finally { System.Runtime.InteropServices.Marshal.FreeHGlobal(buffer); }
      } finally { ClosePrinter(h); }
    }
  }

  /// <summary>
  /// Works on the untyped output of JavaScriptSerializer, which gives nested Dictionary&lt;string,
  /// object&gt; values. Text, Number and Bool fall back on a missing or null key, while Object and
  /// Array throw InvalidDataException on a wrong shape.
  /// </summary>
  public static class Json {
    /// <summary>
    /// Creates a new serializer on each call, with an 8,000,000-character length limit and a
    /// nesting limit of 150.
    /// </summary>
    public static JavaScriptSerializer Serializer() { return new JavaScriptSerializer { MaxJsonLength = 8000000, RecursionLimit = 150 }; }
    public static string Write(object value) { return Serializer().Serialize(value); }
    public static Dictionary<string, object> Object(object value) {
      Dictionary<string, object> result = value as Dictionary<string, object>; if (result == null) throw new InvalidDataException("Documento non valido."); return result;
    }
    public static Dictionary<string, object> Read(string value) { return Object(Serializer().DeserializeObject(value)); }
    public static string Text(Dictionary<string, object> d, string key, string fallback = "") { object v; return d.TryGetValue(key, out v) && v != null ? Convert.ToString(v) : fallback; }
    /// <summary>
    /// Uses the invariant culture, so a string value such as "3.5" parses the same on
    /// Italian-locale Windows, where the comma is the decimal separator.
    /// </summary>
    public static double Number(Dictionary<string, object> d, string key, double fallback = 0) { object v; return d.TryGetValue(key, out v) && v != null ? Convert.ToDouble(v, CultureInfo.InvariantCulture) : fallback; }
    /// <summary>
    /// A missing or null key counts as false.
    /// </summary>
    public static bool Bool(Dictionary<string, object> d, string key) { object v; return d.TryGetValue(key, out v) && v != null && Convert.ToBoolean(v); }
    public static List<object> Array(Dictionary<string, object> d, string key) {
      // Strings are enumerable but are rejected here, so a text value is never split into
      // characters.
      object v; if (!d.TryGetValue(key, out v) || !(v is System.Collections.IEnumerable) || v is string) throw new InvalidDataException("Elenco non valido: " + key);
      return ((System.Collections.IEnumerable)v).Cast<object>().ToList();
    }
    /// <summary>
    /// Returns the SHA-256 of the UTF-8 text as 64 lowercase hex characters. Begin uses it to
    /// fingerprint a job's scene.
    /// </summary>
    public static string Hash(string s) { using (SHA256 sha=SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(s))).Replace("-", "").ToLowerInvariant(); }
  }

  /// <summary>
  /// A local printer offered to shops under Key, with label size, offsets and paper choice. The
  /// defaults are 89 by 36, with fitting to the printable area on.
  /// </summary>
  public sealed class SharedPrinter {
    public string Key { get; set; }
    public string Name { get; set; }
    public bool Enabled { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
    public double OffsetX { get; set; }
    public double OffsetY { get; set; }
    public string PaperName { get; set; }
    public bool FitToPrintable { get; set; }
    public SharedPrinter() { Width = 89; Height = 36; PaperName = ""; FitToPrintable = true; }
  }

  public sealed class ShopConnection {
    public string Id { get; set; }
    public string Endpoint { get; set; }
    public string Name { get; set; }
    // Token protetto dalla sessione Windows corrente.
    public string ProtectedToken { get; set; }
    public bool Enabled { get; set; }
    public ShopConnection() { Id = Guid.NewGuid().ToString("N"); Enabled = true; }
    /// <summary>
    /// Reverses SetToken with the same entropy bytes and CurrentUser scope, so only the Windows
    /// account that stored the token can read it. Any other account, or altered base64, makes this
    /// throw.
    /// </summary>
    public string Token() { return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(ProtectedToken), Encoding.UTF8.GetBytes("Melsavan-Print-v1"), DataProtectionScope.CurrentUser)); }
    public void SetToken(string token) { ProtectedToken = Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(token), Encoding.UTF8.GetBytes("Melsavan-Print-v1"), DataProtectionScope.CurrentUser)); }
  }

  public sealed class Settings {
    public List<ShopConnection> Shops { get; set; }
    public List<SharedPrinter> Printers { get; set; }
    public bool StartMinimized { get; set; }
    public Settings() { Shops = new List<ShopConnection>(); Printers = new List<SharedPrinter>(); }
  }

  public sealed class JournalEntry {
    public string Id { get; set; }
    public string Claim { get; set; }
    public string Connection { get; set; }
    public string Title { get; set; }
    public string Status { get; set; }
    public string Message { get; set; }
    public string Hash { get; set; }
    public bool Acked { get; set; }
    public DateTime Created { get; set; }
  }

  /// <summary>
  /// Owns the files in DirectoryPath. Every public method takes gate, and Begin and Update call
  /// other locking methods while holding it, which works because the lock is reentrant.
  /// </summary>
  public sealed class LocalStore {
    public readonly string DirectoryPath;
    public Settings Settings { get; private set; }
    public List<JournalEntry> Entries { get; private set; }
    readonly object gate = new object();
    public LocalStore(string directory) {
      DirectoryPath = Path.GetFullPath(directory); Directory.CreateDirectory(DirectoryPath);
      Settings = Load("settings.json", new Settings()); Entries = new List<JournalEntry>();
      string p = Path.Combine(DirectoryPath, "journal.dat");
      // Decrypts with CurrentUser scope and no entropy, so a journal written under another account
      // makes construction throw. A null deserialization result becomes an empty list.
      if (File.Exists(p)) { byte[] clear = ProtectedData.Unprotect(File.ReadAllBytes(p), null, DataProtectionScope.CurrentUser); Entries = Json.Serializer().Deserialize<List<JournalEntry>>(Encoding.UTF8.GetString(clear)) ?? new List<JournalEntry>(); }
    }
    /// <summary>
    /// A missing file gives the fallback; a file that exists but fails to parse throws.
    /// </summary>
    T Load<T>(string file, T fallback) { string p = Path.Combine(DirectoryPath, file); return File.Exists(p) ? Json.Serializer().Deserialize<T>(File.ReadAllText(p, Encoding.UTF8)) : fallback; }
    /// <summary>
    /// Writes the full content to name.new and flushes it to disk, then swaps it in with
    /// File.Replace, or with Move when there is no old file. An interrupted write therefore leaves
    /// the previous file in place.
    /// </summary>
    void Atomic(string name, byte[] bytes) { string p = Path.Combine(DirectoryPath, name), tmp = p + ".new"; using (FileStream f=new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None)) { f.Write(bytes, 0, bytes.Length); f.Flush(true); } if (File.Exists(p)) File.Replace(tmp, p, null); else File.Move(tmp, p); }
    public void SaveSettings() { lock (gate) Atomic("settings.json", Encoding.UTF8.GetBytes(Json.Write(Settings))); }
    public List<ShopConnection> Connections() { lock (gate) return Settings.Shops.Where(s => s.Enabled).ToList(); }
    /// <summary>
    /// Returns copies, so callers can use the printer settings outside the lock without seeing
    /// later edits halfway.
    /// </summary>
    public List<SharedPrinter> Printers() { lock (gate) return Settings.Printers.Where(p => p.Enabled).Select(p => new SharedPrinter { Key = p.Key, Name = p.Name, Enabled = true, Width = p.Width, Height = p.Height, OffsetX = p.OffsetX, OffsetY = p.OffsetY, PaperName = p.PaperName, FitToPrintable = p.FitToPrintable }).ToList(); }
    /// <summary>
    /// The newest 300 entries, newest first.
    /// </summary>
    public List<JournalEntry> History() { lock (gate) return Entries.OrderByDescending(e => e.Created).Take(300).ToList(); }
    public JournalEntry Existing(string connection, string id) { lock (gate) return Entries.FirstOrDefault(e => e.Connection == connection && e.Id == id); }
    /// <summary>
    /// Prunes before each write. Unacked entries always stay, while acked ones stay only if they
    /// are younger than 30 days, keeping at most the newest 2000. For example, 5 pending entries
    /// plus 2500 recent acked ones leave 2005.
    /// </summary>
    public void SaveJournal() { lock (gate) { Entries = Entries.Where(e => !e.Acked).Concat(Entries.Where(e => e.Acked && e.Created > DateTime.UtcNow.AddDays(-30)).OrderByDescending(e => e.Created).Take(2000)).ToList(); Atomic("journal.dat", ProtectedData.Protect(Encoding.UTF8.GetBytes(Json.Write(Entries)), null, DataProtectionScope.CurrentUser)); } }
    /// <summary>
    /// Registers a job before printing. It refuses a job id that this connection has already sent,
    /// and it blocks new work once more than 1000 entries are unacked. The entry is saved as
    /// preparing before it is returned, so after a restart the same job is still refused. The job
    /// must contain scene, or the indexer throws.
    /// </summary>
    public JournalEntry Begin(ShopConnection shop, Dictionary<string, object> job) {
      lock (gate) { string id = Json.Text(job, "id"); if (Existing(shop.Id, id) != null) throw new InvalidOperationException("Lavoro già ricevuto: ristampa automatica impedita."); if (Entries.Count(e => !e.Acked) > 1000) throw new InvalidOperationException("Troppi riscontri in attesa: verificare il collegamento."); JournalEntry e = new JournalEntry { Id = id, Claim = Json.Text(job, "claim"), Connection = shop.Id, Title = Json.Text(job, "title"), Status = "preparing", Hash = Json.Hash(Json.Write(job["scene"])), Created = DateTime.UtcNow, Message = "Ricevuta dalla postazione" }; Entries.Add(e); SaveJournal(); return e; }
    }
    /// <summary>
    /// Writes each change to disk at once. Acked is overwritten on every call, so leaving it out
    /// marks the entry pending again, and only acked entries can be pruned.
    /// </summary>
    public void Update(JournalEntry entry, string status, string message, bool acked = false) { lock (gate) { entry.Status = status; entry.Message = message; entry.Acked = acked; SaveJournal(); } }
  }
}
