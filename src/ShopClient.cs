/*
 * Talks to a shop through one JSON POST endpoint: each call sends task and data, with the token in
 * a header, and expects a reply carrying ok, message and data. Call checks its endpoint with
 * ValidateEndpoint, which requires HTTPS except for loopback hosts. Pair decodes a pasted setup
 * code into an endpoint and a code, and calls the pair task without a token. It returns a
 * ShopConnection that holds the issued token in protected form.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace Melsavan.Connector {
  public sealed class ShopClient {
    public static Uri ValidateEndpoint(string text) {
      Uri u; if (!Uri.TryCreate(text, UriKind.Absolute, out u) || u.UserInfo != "" || u.Fragment != "") throw new ArgumentException("Inserisci un indirizzo del negozio valido.");
      bool local = u.Host == "localhost" || u.Host == "127.0.0.1" || u.Host == "[::1]";
      if (u.Scheme != "https" && !(local && u.Scheme == "http")) throw new ArgumentException("Il collegamento richiede HTTPS. HTTP è consentito soltanto al laboratorio locale.");
      return u;
    }
    public static Dictionary<string, object> Call(string endpoint, string token, string task, object data) {
      Uri uri = ValidateEndpoint(endpoint);
      ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
      // Redirects are not followed, so the request and its token reach only the validated address;
      // a 3xx reply is turned into an error below.
      HttpWebRequest r = (HttpWebRequest)WebRequest.Create(uri); r.Method = "POST"; r.ContentType = "application/json; charset=utf-8"; r.Accept = "application/json"; r.Timeout = 15000; r.ReadWriteTimeout = 15000; r.AllowAutoRedirect = false; r.KeepAlive = true; r.UserAgent = "QuataTec/" + Brand.Version;
      if (!string.IsNullOrEmpty(token)) r.Headers["X-Melsavan-Print-Token"] = token;
      byte[] body = Encoding.UTF8.GetBytes(Json.Write(new { task = task, data = data }));
      r.ContentLength = body.Length; using (Stream s=r.GetRequestStream()) s.Write(body, 0, body.Length);
      // Error statuses arrive as a WebException whose response is still read, so the shop's own
      // message can be shown. Only a missing response means the shop is unreachable.
      HttpWebResponse resp; try { resp=(HttpWebResponse)r.GetResponse(); } catch(WebException ex) { resp=ex.Response as HttpWebResponse; if (resp==null) throw new IOException("Negozio non raggiungibile. La coda verrà ricontrollata.", ex); }
      using (resp) {
        if ((int)resp.StatusCode >= 300 && (int)resp.StatusCode < 400) throw new IOException("L’indirizzo reindirizza altrove: usa il collegamento esatto fornito dal modulo.");
        using(Stream s=resp.GetResponseStream()) using (MemoryStream m=new MemoryStream()) {
          // Reads in 16 KB chunks and stops as soon as the total would pass 8,000,000 bytes.
          byte[] buffer=new byte[16384]; int n; while((n=s.Read(buffer,0,buffer.Length))>0) { if(m.Length+n>8000000) throw new InvalidDataException("Risposta del negozio troppo grande."); m.Write(buffer,0,n); }
          Dictionary<string, object> payload; try { payload = Json.Read(Encoding.UTF8.GetString(m.ToArray())); } catch { throw new IOException("Risposta del negozio non valida. Controlla il collegamento e la versione del modulo."); }
          // Any reply without ok set to true throws with the shop's message, and a data field that
          // is missing or not an object also throws.
          if (!Json.Bool(payload, "ok")) throw new IOException(Json.Text(payload, "message", "Operazione non riuscita.")); return Json.Object(payload["data"]);
        }
      }
    }
    public static ShopConnection Pair(string setup) {
      if (!setup.Trim().StartsWith("DGPRINT1.", StringComparison.Ordinal)) throw new ArgumentException("Incolla il codice completo creato nella sezione Stampa condivisa.");
      // After the 9-character prefix the code is URL-safe base64: '-' and '_' are mapped back and
      // the padding is restored. For example, a 10-character body gains two '='.
      string raw=setup.Trim().Substring(9).Replace('-', '+').Replace('_', '/'); raw += new string('=', (4 - raw.Length % 4) % 4);
      Dictionary<string,object> data = Json.Read(Encoding.UTF8.GetString(Convert.FromBase64String(raw)));
      // The endpoint is validated before any network call is made.
      string endpoint = Json.Text(data, "url"); ValidateEndpoint(endpoint);
      Dictionary<string,object> paired = Call(endpoint, null, "pair", new { code = Json.Text(data, "code") });
      ShopConnection c = new ShopConnection { Endpoint = endpoint, Name = Json.Text(paired, "name"), Enabled = true }; c.SetToken(Json.Text(paired, "token")); return c;
    }
  }
}
