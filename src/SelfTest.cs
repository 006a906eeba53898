/*
 * Runs an end-to-end smoke check in the given folder and throws on the first failure, so reaching
 * the final console line means every step passed. It round-trips a token through a shop connection
 * and saves settings. It renders a one-page 89 by 36 scene to a PNG. It then opens a journal
 * entry, expects a repeated begin to be refused, marks the entry uncertain, reads it back through
 * a second store, and checks that plain HTTP to a remote host is rejected.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;

namespace Melsavan.Connector
{
	public static class SelfTest
	{
		public static void Run(string directory)
		{
			Directory.CreateDirectory(directory);
			LocalStore store = new LocalStore(directory);
			ShopConnection shop = new ShopConnection { Name = "Prova locale", Endpoint = "http://127.0.0.1/test" };
			shop.SetToken("token-prova");
			if (shop.Token() != "token-prova") throw new Exception("DPAPI");
			store.Settings.Shops.Add(shop);
			store.SaveSettings();
			Dictionary<string, object> scene = Json.Read("{\"protocol\":1,\"pages\":[{\"width\":89,\"height\":36,\"elements\":[{\"kind\":\"text\",\"x\":3,\"y\":3,\"w\":80,\"h\":9,\"font\":12,\"text\":\"Melsavan · prova locale\"}]}]}");
			ScenePrinter.Export(scene, Path.Combine(directory, "anteprima.png"));
			Dictionary<string, object> body = new Dictionary<string, object>
			{
				{ "id", Guid.NewGuid().ToString() },
				{ "claim", "claim-prova" },
				{ "title", "Prova registro" },
				{ "scene", scene }
			};
			JournalEntry entry = store.Begin(shop, body);
			bool rejected = false;
			// The same body with the same id is begun again, and this must raise
			// InvalidOperationException; any other exception type escapes Run.
			try { store.Begin(shop, body); }
			catch (InvalidOperationException) { rejected = true; }
			if (!rejected) throw new Exception("Duplicato accettato");
			store.Update(entry, "uncertain", "Interruzione simulata", false);
			// A second store on the same directory is queried so the check covers what was saved,
			// not what the first instance holds in memory.
			LocalStore reopened = new LocalStore(directory);
			if (reopened.Existing(shop.Id, entry.Id).Status != "uncertain") throw new Exception("Registro non persistente");
			bool remote = false;
			try { ShopClient.ValidateEndpoint("http://example.com/test"); }
			catch (ArgumentException) { remote = true; }
			if (!remote) throw new Exception("HTTP remoto accettato");
			Console.WriteLine("OK: DPAPI, impostazioni, registro persistente, duplicati, HTTPS e rendering 89 × 36 mm.");
		}
	}
}
