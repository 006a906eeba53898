// Stand-in for the shop's print module (Stampa condivisa), written from what the connector sends
// and reads: pair, heartbeat, take and ack over plain HTTP on loopback.
// Usage: mono ShopStandIn.exe PORT JOBS_FOLDER. The first line printed is the setup code to paste.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace Melsavan.ShopStandIn {
    static class Program {
        static readonly JavaScriptSerializer json = new JavaScriptSerializer();
        static readonly HashSet<string> tokens = new HashSet<string>();
        static string jobs;
        static string pairingCode;
        static DateTime pairingIssued;

        static string Random() { byte[] bytes = new byte[16]; using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes); return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant(); }

        static int Main(string[] args) {
            if (args.Length != 2) { Console.Error.WriteLine("Uso: mono ShopStandIn.exe PORTA CARTELLA_LAVORI"); return 1; }
            jobs = Path.GetFullPath(args[1]); Directory.CreateDirectory(jobs);
            string endpoint = "http://127.0.0.1:" + int.Parse(args[0]) + "/print";
            var listener = new HttpListener(); listener.Prefixes.Add(endpoint + "/"); listener.Start();
            pairingCode = Random(); pairingIssued = DateTime.UtcNow;
            string setup = Convert.ToBase64String(Encoding.UTF8.GetBytes(json.Serialize(new { url = endpoint, code = pairingCode }))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            Console.WriteLine("DGPRINT1." + setup); Console.Out.Flush();
            while (true) {
                HttpListenerContext context = listener.GetContext();
                int status = 200; object answer;
                try {
                    string body; using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
                    var request = (Dictionary<string, object>)json.DeserializeObject(body);
                    string task = Convert.ToString(request["task"]);
                    var data = request.ContainsKey("data") ? request["data"] as Dictionary<string, object> : null;
                    if (task != "pair" && !tokens.Contains(context.Request.Headers["X-Melsavan-Print-Token"] ?? "")) { status = 403; answer = new { ok = false, message = "Postazione non autorizzata." }; }
                    else answer = Handle(task, data ?? new Dictionary<string, object>(), ref status);
                } catch (Exception ex) { status = 400; answer = new { ok = false, message = "Richiesta non valida: " + ex.Message }; }
                byte[] reply = Encoding.UTF8.GetBytes(json.Serialize(answer));
                context.Response.StatusCode = status; context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.ContentLength64 = reply.Length; context.Response.OutputStream.Write(reply, 0, reply.Length); context.Response.Close();
            }
        }

        static object Handle(string task, Dictionary<string, object> data, ref int status) {
            string text(string key) { object v; return data.TryGetValue(key, out v) && v != null ? Convert.ToString(v) : ""; }
            switch (task) {
                case "pair":
                    // The printed code pairs once, within 10 minutes.
                    if (pairingCode == null || text("code") != pairingCode || DateTime.UtcNow - pairingIssued > TimeSpan.FromMinutes(10)) { status = 400; return new { ok = false, message = "Codice di abbinamento non valido o scaduto." }; }
                    pairingCode = null; string token = Random(); tokens.Add(token);
                    return new { ok = true, data = new { name = "Negozio di prova", token } };
                case "heartbeat":
                    foreach (var printer in ((System.Collections.IEnumerable)data["printers"]).Cast<Dictionary<string, object>>())
                        Say("stampante: " + printer["name"] + " · " + printer["status"] + " · " + printer["message"]);
                    return new { ok = true, data = new { } };
                case "take":
                    // The oldest file not yet handed out is renamed, so it is handed out once.
                    string file = new DirectoryInfo(jobs).GetFiles("*.json").OrderBy(f => f.LastWriteTimeUtc).ThenBy(f => f.Name).Select(f => f.FullName).FirstOrDefault();
                    if (file == null) return new { ok = true, data = new { job = (object)null } };
                    var job = (Dictionary<string, object>)json.DeserializeObject(File.ReadAllText(file, Encoding.UTF8));
                    job["claim"] = Random(); File.Move(file, file + ".taken");
                    Say("consegnato: " + job["id"]);
                    return new { ok = true, data = new { job } };
                case "ack":
                    string line = text("jobId") + "\t" + text("status") + "\t" + text("message");
                    Say("riscontro: " + line); File.AppendAllText(Path.Combine(jobs, "acks.log"), line + "\n");
                    return new { ok = true, data = new { } };
                default:
                    status = 400; return new { ok = false, message = "Operazione sconosciuta: " + task };
            }
        }

        static void Say(string line) { Console.WriteLine(line); Console.Out.Flush(); }
    }
}
