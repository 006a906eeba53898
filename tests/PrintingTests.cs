/*
 * Exercises ScenePrinter against a real CUPS queue named Etichette and against paper lists built
 * in memory. Classes that print to the queue or change its state share the Etichette collection,
 * so they never run in parallel. A print passes when the newest job number from lpstat grows.
 * PaperTests checks SelectPaper and PrintableScale, with PaperSize values in hundredths of an
 * inch.
 */
using System;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using Xunit;

namespace Melsavan.Connector.Tests {
    /// <summary>
    /// Tests that print to the Etichette queue or change its state run one at a time.
    /// </summary>
    [CollectionDefinition("Etichette", DisableParallelization = true)]
    public class EtichetteQueue { }

    [Collection("Etichette")]
    public class PrintingTests {
        internal static readonly string Label = "{\"protocol\":1,\"pages\":[{\"width\":89,\"height\":36,\"elements\":[{\"kind\":\"rect\",\"x\":5,\"y\":5,\"w\":20,\"h\":10}]}]}";
        /// <summary>
        /// Key is the hash of the queue name, and ShopTests drops its jobs with the same
        /// Json.Hash("Etichette"), so they reach this printer.
        /// </summary>
        internal static SharedPrinter Etichette() { return new SharedPrinter { Key = Json.Hash("Etichette"), Name = "Etichette", Enabled = true, FitToPrintable = false }; }
        /// <summary>
        /// The newest job number of the queue; CUPS keeps only part of its history, so counts would stop growing.
        /// </summary>
        internal static int LastJob() { return Tools.Run("lpstat", "-W all -o Etichette").Output.Split('\n').Where(line => line.StartsWith("Etichette-")).Select(line => int.Parse(line.Substring(10).Split(' ')[0])).DefaultIfEmpty(0).Max(); }

        [Fact]
        public void PrintPutsAJobIntoTheQueue() {
            int before = LastJob();
            ScenePrinter.Print(Json.Read(Label), Etichette(), "prova-coda");
            Assert.True(LastJob() > before);
        }

        [Fact]
        public void ValidateDestinationRefusesUnusableDestinations() {
            var pages = ScenePrinter.Pages(Json.Read(Label));
            var unknown = Etichette(); unknown.Name = "Nessuna stampante";
            Assert.Equal("Stampante Windows non disponibile: Nessuna stampante", Assert.Throws<InvalidOperationException>(() => ScenePrinter.ValidateDestination(pages, unknown)).Message);
            // A shared width of 88.1 mm against the 89 mm page is refused.
            var wider = Etichette(); wider.Width = 88.1;
            Assert.Equal("Il foglio ricevuto non corrisponde al formato condiviso.", Assert.Throws<InvalidDataException>(() => ScenePrinter.ValidateDestination(pages, wider)).Message);
            // cupsdisable pauses the queue, and the finally block re-enables it so later tests in
            // the collection can still print.
            Tools.Run("cupsdisable", "Etichette");
            try { Assert.Equal("Stampante sospesa in Windows", Assert.Throws<InvalidOperationException>(() => ScenePrinter.ValidateDestination(pages, Etichette())).Message); }
            finally { Tools.Run("cupsenable", "Etichette"); }
            // With the queue enabled again, the same destination passes without throwing.
            ScenePrinter.ValidateDestination(pages, Etichette());
        }
    }

    public class PaperTests {
        /// <summary>
        /// 89 x 36 mm is about 350.4 x 141.7 hundredths of an inch.
        /// </summary>
        static readonly SharedPrinter label = new SharedPrinter { Width = 89, Height = 36 };

        [Fact]
        public void SelectPaperFollowsItsRules() {
            bool landscape;
            var a4 = new PaperSize("A4", 827, 1169);
            // Naming a paper whose size does not fit the shared 89 x 36 mm format throws instead
            // of falling back to another paper.
            Assert.Throws<InvalidDataException>(() => ScenePrinter.SelectPaper(new[] { a4 }, null, new SharedPrinter { Width = 89, Height = 36, PaperName = "A4" }, out landscape));
            PaperSize far = new PaperSize("lontano", 355, 142), near = new PaperSize("vicino", 352, 142), same = new PaperSize("predefinito", 352, 142);
            // With no default, the closest size wins: 352 is nearer to 350.4 than 355 is, and A4
            // is ignored.
            Assert.Same(near, ScenePrinter.SelectPaper(new[] { a4, far, near }, null, label, out landscape));
            Assert.False(landscape);
            // A default paper of the right size is returned ahead of an equal entry in the list.
            Assert.Same(same, ScenePrinter.SelectPaper(new[] { near }, same, label, out landscape));
            // With no fitting paper, a custom size is made; 350.4 and 141.7 round to 350 x 142.
            var custom = ScenePrinter.SelectPaper(new[] { a4 }, a4, label, out landscape);
            Assert.Equal(("Melsavan 89 x 36 mm", 350, 142), (custom.PaperName, custom.Width, custom.Height));
            var turned = new PaperSize("girato", 142, 352);
            // A fitting paper stored turned (142 x 352) is accepted and reported as landscape.
            Assert.Same(turned, ScenePrinter.SelectPaper(new[] { turned }, null, label, out landscape));
            Assert.True(landscape);
            // 40 mm is about 157 hundredths, and a square paper is not reported as landscape.
            ScenePrinter.SelectPaper(new[] { new PaperSize("quadrato", 157, 157) }, null, new SharedPrinter { Width = 40, Height = 40 }, out landscape);
            Assert.False(landscape);
        }

        [Fact]
        public void PrintableScaleNeverGrowsAndFollowsATurnedArea() {
            // When the printable area equals the paper, the scale stays 1 and never rises above
            // it.
            Assert.Equal(1F, ScenePrinter.PrintableScale(new RectangleF(0, 0, 350, 142), new SizeF(350, 142), 50, 20, 0, 0));
            // Given a printable area of 142 x 350 against 350 x 142 paper, the scale is 350
            // hundredths (88.9 mm) over the 89 mm width, ≈ 0.9989. The turned area is matched to
            // the paper rather than squeezing the label into 142.
            Assert.Equal(350 * .254F / 89, ScenePrinter.PrintableScale(new RectangleF(0, 0, 142, 350), new SizeF(350, 142), 89, 36, 0, 0), 4);
        }
    }
}
