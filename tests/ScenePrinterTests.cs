/*
 * Feeds ScenePrinter.Pages scenes built from small JSON fragments and checks the
 * InvalidDataException message for each rule broken. Scene wraps a page list under protocol 1, and
 * Label wraps one element in an 89 x 36 mm page.
 */
using System.IO;
using Xunit;

namespace Melsavan.Connector.Tests {
    public class ScenePrinterTests {
        static string Scene(string page) { return "{\"protocol\":1,\"pages\":[" + page + "]}"; }
        static string Label(string element) { return "{\"width\":89,\"height\":36,\"elements\":[" + element + "]}"; }

        /// <summary>
        /// The cases are an empty page list, a page 9.5 mm wide, an unknown element kind, a
        /// rectangle ending at 80 + 9.11 = 89.11 mm past the 89 mm edge, and fonts of 3.9 and
        /// 100.5, which are both refused.
        /// </summary>
        [Theory]
        [InlineData("", "Numero di pagine non valido.")]
        [InlineData("{\"width\":9.5,\"height\":36,\"elements\":[]}", "Formato non valido.")]
        [InlineData("{\"width\":89,\"height\":36,\"elements\":[{\"kind\":\"circle\",\"x\":1,\"y\":1,\"w\":5,\"h\":5}]}", "Elemento non supportato.")]
        [InlineData("{\"width\":89,\"height\":36,\"elements\":[{\"kind\":\"rect\",\"x\":80,\"y\":1,\"w\":9.11,\"h\":5}]}", "Elemento fuori dal foglio.")]
        [InlineData("{\"width\":89,\"height\":36,\"elements\":[{\"kind\":\"text\",\"x\":1,\"y\":1,\"w\":50,\"h\":9,\"font\":3.9,\"text\":\"a\"}]}", "Testo non valido.")]
        [InlineData("{\"width\":89,\"height\":36,\"elements\":[{\"kind\":\"text\",\"x\":1,\"y\":1,\"w\":50,\"h\":9,\"font\":100.5,\"text\":\"a\"}]}", "Testo non valido.")]
        public void PagesRefusesEachBrokenRule(string page, string message) {
            var error = Assert.Throws<InvalidDataException>(() => ScenePrinter.Pages(Json.Read(Scene(page))));
            Assert.Equal(message, error.Message);
        }

        [Fact]
        public void PagesAcceptsAnElementEndingOnTheEdge() {
            // 80 + 9 = 89 and 31 + 5 = 36 land exactly on the right and bottom edges, and the page
            // is accepted.
            Assert.Single(ScenePrinter.Pages(Json.Read(Scene(Label("{\"kind\":\"rect\",\"x\":80,\"y\":31,\"w\":9,\"h\":5}")))));
        }
    }
}
