using System;
using System.IO;
using Xunit;

namespace Melsavan.Connector.Tests {
    [Collection("Etichette")]
    public class ShopTests {
        /// <summary>
        /// Settings are saved to disk so that the Worker and any LocalStore reopened on the same
        /// directory see the shop and the shared printer.
        /// </summary>
        internal static (LocalStore Store, ShopConnection Connection) Paired(Shop shop) {
            var store = new LocalStore(Tools.Temp());
            var connection = ShopClient.Pair(shop.Code);
            store.Settings.Shops.Add(connection); store.Settings.Printers.Add(PrintingTests.Etichette()); store.SaveSettings();
            return (store, connection);
        }

        [Fact]
        public void PairingStoresTheIssuedTokenOnce() {
            using (var shop = new Shop()) {
                var connection = ShopClient.Pair(shop.Code);
                Assert.Equal("Negozio di prova", connection.Name);
                // The issued token is accepted for take, and the reply carries a job key even when
                // no job is waiting.
                Assert.True(ShopClient.Call(connection.Endpoint, connection.Token(), "take", new { }).ContainsKey("job"));
                Assert.Equal("Codice di abbinamento non valido o scaduto.", Assert.Throws<IOException>(() => ShopClient.Pair(shop.Code)).Message);
                // Substring(9) drops the 9-character "DGPRINT1." prefix, and a code without that
                // prefix is refused with an ArgumentException.
                Assert.Throws<ArgumentException>(() => ShopClient.Pair(shop.Code.Substring(9)));
            }
        }

        [Fact]
        public void WorkerPrintsAndAcknowledgesAJob() {
            using (var shop = new Shop()) {
                var (store, connection) = Paired(shop);
                shop.Drop("lavoro-1", Json.Hash("Etichette"), PrintingTests.Label);
                int before = PrintingTests.LastJob();
                // With no print delegate the pass submits to the Etichette queue, as the growing
                // job number below shows.
                new Worker(store, null).RunOnce(connection);
                Assert.StartsWith("lavoro-1\tsubmitted\t", Assert.Single(shop.Acks()));
                Assert.True(PrintingTests.LastJob() > before);
                // A new LocalStore reloads the journal from disk, so this proves the entry was
                // saved as submitted and acknowledged.
                var entry = new LocalStore(store.DirectoryPath).Existing(connection.Id, "lavoro-1");
                Assert.Equal(("submitted", true), (entry.Status, entry.Acked));
            }
        }

        [Fact]
        public void WorkerKeepsItsRules() {
            using (var shop = new Shop()) {
                var (store, connection) = Paired(shop);
                // The counting delegate replaces real printing, so repeats can be counted without
                // filling the queue.
                int printed = 0; var worker = new Worker(store, (scene, printer, id) => printed++);
                // Entries left by an interruption are settled on the next pass.
                store.Begin(connection, Json.Read("{\"id\":\"preparato\",\"scene\":{}}"));
                // An entry left in submitting cannot be known to have printed, so it is
                // acknowledged as uncertain, while the entry only begun is acknowledged as failed.
                store.Update(store.Begin(connection, Json.Read("{\"id\":\"inviato\",\"scene\":{}}")), "submitting", "Invio");
                worker.RunOnce(connection);
                Assert.Contains(shop.Acks(), line => line.StartsWith("preparato\tfailed\t"));
                Assert.Contains(shop.Acks(), line => line.StartsWith("inviato\tuncertain\t"));
                // A printer that is not shared is refused.
                shop.Drop("altra", Json.Hash("Altra stampante"), PrintingTests.Label);
                worker.RunOnce(connection);
                // Index 2 follows the two settlement acknowledgements at indexes 0 and 1.
                Assert.Equal("altra\tfailed\tStampante non più condivisa su questo PC.", shop.Acks()[2]);
                // A job id already in the journal is acknowledged again, never printed twice.
                shop.Drop("doppio", Json.Hash("Etichette"), PrintingTests.Label);
                worker.RunOnce(connection);
                shop.Drop("doppio", Json.Hash("Etichette"), PrintingTests.Label);
                worker.RunOnce(connection);
                // The second drop with the same id does not reach the delegate, so the count stays
                // 1.
                Assert.Equal(1, printed);
                // Index 3 holds the first doppio acknowledgement and index 4 the repeat.
                Assert.StartsWith("doppio\tsubmitted\tLavoro già presente nel registro", shop.Acks()[4]);
                // The same id with a changed scene width (20 → 21) makes RunOnce throw instead of
                // acknowledging.
                shop.Drop("doppio", Json.Hash("Etichette"), PrintingTests.Label.Replace("\"w\":20", "\"w\":21"));
                Assert.Equal("Documento diverso per una stampa già ricevuta.", Assert.Throws<InvalidDataException>(() => worker.RunOnce(connection)).Message);
            }
        }

        [Fact]
        public void SaveJournalKeepsPendingEntriesAndDropsOldAcknowledgedOnes() {
            var store = new LocalStore(Tools.Temp());
            // Entries 31 days old count as old.
            DateTime old = DateTime.UtcNow.AddDays(-31);
            store.Entries.Add(new JournalEntry { Id = "vecchio-in-attesa", Created = old });
            store.Entries.Add(new JournalEntry { Id = "vecchio-confermato", Created = old, Acked = true });
            store.Entries.Add(new JournalEntry { Id = "recente-confermato", Created = DateTime.UtcNow, Acked = true });
            store.SaveJournal();
            // The old acknowledged entry is dropped, the old pending one is kept, and the reloaded
            // order follows the order of insertion.
            Assert.Equal(new[] { "vecchio-in-attesa", "recente-confermato" }, new LocalStore(store.DirectoryPath).Entries.ConvertAll(e => e.Id).ToArray());
        }
    }
}
