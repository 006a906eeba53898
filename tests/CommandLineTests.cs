/*
 * Runs the built connector as its own mono process with command-line switches, and checks its exit
 * code, its output streams and the files it writes. The render test writes a one-page scene
 * holding one rectangle, renders it to PNG and samples one pixel inside the rectangle and one
 * outside. The printers test parses the JSON that --printers prints and looks for the Etichette
 * queue with an A4 size.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using Xunit;

namespace Melsavan.Connector.Tests {
    public class CommandLineTests {
        [Fact]
        public void SelfTestWritesItsFilesAndReportsOk() {
            string dir = Tools.Temp();
            var run = Tools.Connector("--self-test \"" + dir + "\"");
            Assert.Equal(0, run.Code);
            Assert.StartsWith("OK: DPAPI", run.Output);
            foreach (string file in new[] { "settings.json", "journal.dat", "anteprima.png" }) Assert.True(File.Exists(Path.Combine(dir, file)), file);
        }

        [Fact]
        public void RenderDrawsTheRectAt300Dpi() {
            string dir = Tools.Temp(), scene = Path.Combine(dir, "scene.json"), png = Path.Combine(dir, "out.png");
            File.WriteAllText(scene, "{\"protocol\":1,\"pages\":[{\"width\":89,\"height\":36,\"elements\":[{\"kind\":\"rect\",\"x\":10,\"y\":10,\"w\":20,\"h\":10}]}]}");
            Assert.Equal(0, Tools.Connector("--render \"" + scene + "\" \"" + png + "\"").Code);
            using (var image = new Bitmap(png)) {
                // 89 mm at 300 dpi is 89 / 25.4 * 300 ≈ 1051.2 px and 36 mm is ≈ 425.2 px, so the
                // expected 1052 x 426 means both sides round up.
                Assert.Equal(new Size(1052, 426), image.Size);
                // Pixel (236, 177) is about (20.0, 15.0) mm, the centre of the rectangle spanning
                // 10–30 mm across and 10–20 mm down.
                Assert.Equal(Color.Black.ToArgb(), image.GetPixel(236, 177).ToArgb());
                // Pixel 709 is about 60 mm across, well past the rectangle's right edge at 30 mm.
                Assert.Equal(Color.White.ToArgb(), image.GetPixel(709, 177).ToArgb());
            }
        }

        [Fact]
        public void RenderRefusesAnotherProtocol() {
            string scene = Path.Combine(Tools.Temp(), "scene.json");
            File.WriteAllText(scene, "{\"protocol\":2,\"pages\":[]}");
            var run = Tools.Connector("--render \"" + scene + "\" out.png");
            Assert.Equal(1, run.Code);
            Assert.Contains("Versione documento non supportata.", run.Error);
        }

        [Fact]
        public void PrintersListsTheLabelQueueWithItsSizes() {
            var run = Tools.Connector("--printers");
            Assert.Equal(0, run.Code);
            var etichette = Json.Serializer().Deserialize<PrinterRow[]>(run.Output).Single(p => p.name == "Etichette");
            // Widths here are in millimetres, and a 1 mm tolerance absorbs rounding in the
            // reported A4 width.
            Assert.Contains(etichette.sizes, s => s.name == "A4" && System.Math.Abs(s.width - 210) < 1);
        }
        class PrinterRow { public string name { get; set; } public PaperRow[] sizes { get; set; } }
        class PaperRow { public string name { get; set; } public double width { get; set; } }
    }
}
