/*
 * Validates, renders and prints label scenes held as parsed JSON dictionaries, with sizes in
 * millimetres. Pages checks the protocol, limits and geometry and returns the page list. Export
 * and Print call it before drawing, because Draw itself validates almost nothing. Export
 * rasterises the first page at 300 dpi. Print checks the destination, picks a driver paper size
 * and orientation, and draws one page per PrintPage callback. Driver sizes are in hundredths of an
 * inch and become millimetres by multiplying by 0.254.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;

namespace Melsavan.Connector {
    public static class ScenePrinter {
        public static List<Dictionary<string, object>> Pages(Dictionary<string, object> scene){
            // A missing protocol defaults to 0 and is rejected like any other value but 1.
            if(Json.Number(scene,"protocol",0)!=1)throw new InvalidDataException("Versione documento non supportata.");
            var pages=Json.Array(scene,"pages").Select(Json.Object).ToList();
            if(pages.Count<1||pages.Count>1000)throw new InvalidDataException("Numero di pagine non valido.");
            int elements=0;
            // The explicit NaN checks are needed because every comparison with NaN is false, so
            // NaN would pass the range tests.
            foreach(var page in pages){double pw=Json.Number(page,"width",0),ph=Json.Number(page,"height",0);if(pw<10||ph<10||pw>1000||ph>1000||double.IsNaN(pw)||double.IsNaN(ph))throw new InvalidDataException("Formato non valido.");
                // The element count is a running total across pages, so 8 pages of 20,000 elements
                // each fail on the eighth even though no single page exceeds its limit.
                var items=Json.Array(page,"elements");elements+=items.Count;if(items.Count>20000||elements>150000)throw new InvalidDataException("Troppi elementi da stampare.");
                foreach(var raw in items){var e=Json.Object(raw);var kind=Json.Text(e,"kind","");if(!new[]{"text","rect","border","image"}.Contains(kind))throw new InvalidDataException("Elemento non supportato.");
                    double x=Json.Number(e,"x",0),y=Json.Number(e,"y",0),sw=Json.Number(e,"w",0),sh=Json.Number(e,"h",0);
                    // An element must lie inside its page with 0.1 mm tolerance. On an 89 mm page,
                    // x 80 with w 9.05 ends at 89.05 and passes, but w 9.2 ends at 89.2 and fails.
                    if(new[]{x,y,sw,sh}.Any(n=>double.IsNaN(n)||double.IsInfinity(n)||n<0||n>1000)||x+sw>pw+.1||y+sh>ph+.1)throw new InvalidDataException("Elemento fuori dal foglio.");
                    // The font value is later used as a point size, so it must be between 4 and
                    // 100.
                    if(kind=="text"&&(Json.Text(e,"text","").Length>8000||Json.Number(e,"font",0)<4||Json.Number(e,"font",0)>100))throw new InvalidDataException("Testo non valido.");
                    // This caps the length of the base64 text before decoding. Pixel dimensions
                    // and format are checked only when Draw decodes the image.
                    if(kind=="image"&&Json.Text(e,"png","").Length>1400000)throw new InvalidDataException("Immagine troppo grande.");
                }
            }
            return pages;
        }
        public static void Draw(Graphics graphics,Dictionary<string,object> page){
            // The millimetre page unit lets element coordinates be used directly. Smoothing is
            // off, so filled and outlined rectangles keep hard edges.
            graphics.PageUnit=GraphicsUnit.Millimeter;graphics.SmoothingMode=System.Drawing.Drawing2D.SmoothingMode.None;graphics.TextRenderingHint=System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            graphics.FillRectangle(Brushes.White,0,0,(float)Json.Number(page,"width",0),(float)Json.Number(page,"height",0));
            // Elements with zero or negative size are skipped. Any kind other than rect, border
            // and image is drawn as text, so the kind filter in Pages must run first.
            foreach(object raw in Json.Array(page,"elements")){var e=Json.Object(raw);var r=new RectangleF((float)Json.Number(e,"x",0),(float)Json.Number(e,"y",0),(float)Json.Number(e,"w",0),(float)Json.Number(e,"h",0));if(r.Width<=0||r.Height<=0)continue;string kind=Json.Text(e,"kind","");
                if(kind=="rect")graphics.FillRectangle(Brushes.Black,r);
                else if(kind=="border")using(var pen=new Pen(Color.Black,.4F))graphics.DrawRectangle(pen,r.X,r.Y,r.Width,r.Height);
                else if(kind=="image"){byte[] bytes=Convert.FromBase64String(Json.Text(e,"png",""));using(var stream=new MemoryStream(bytes))using(var image=Image.FromStream(stream)){if(image.Width>4096||image.Height>4096||image.RawFormat.Guid!=System.Drawing.Imaging.ImageFormat.Png.Guid)throw new InvalidDataException("Immagine non valida.");graphics.InterpolationMode=System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;graphics.PixelOffsetMode=System.Drawing.Drawing2D.PixelOffsetMode.Half;graphics.DrawImage(image,r);}}
                else{var state=graphics.Save();graphics.SetClip(r);float size=(float)Json.Number(e,"font",0);FontStyle style=Json.Bool(e,"bold")?FontStyle.Bold:FontStyle.Regular;if(Json.Bool(e,"strike"))style|=FontStyle.Strikeout;
                    using(var format=new StringFormat(StringFormat.GenericTypographic)){format.Alignment=Json.Text(e,"align","")=="center"?StringAlignment.Center:StringAlignment.Near;format.LineAlignment=StringAlignment.Near;format.Trimming=StringTrimming.EllipsisCharacter;format.FormatFlags=StringFormatFlags.LineLimit;
                        // With fit set, the size drops in 0.25-point steps until the measured
                        // height fits within the box plus 0.1 mm, but never below the smaller of 6
                        // and the original size. For example, 10 can shrink to 6, while 5 never
                        // shrinks.
                        var text=Json.Text(e,"text","");if(Json.Bool(e,"fit"))while(size>Math.Min(6,(float)Json.Number(e,"font",0))){using(var test=new Font("Arial",size,style,GraphicsUnit.Point)){var measured=graphics.MeasureString(text,test,new SizeF(r.Width,1000F),format);if(measured.Height<=r.Height+.1)break;}size=Math.Max(6,size-.25F);}
                        using(var font=new Font("Arial",size,style,GraphicsUnit.Point))graphics.DrawString(text,font,Brushes.Black,r,format);
                    }graphics.Restore(state);
                }
            }
        }
        /// <summary>
        /// At 300 dpi an 89 mm wide page becomes 89 × 300 / 25.4 = 1051.2, rounded up to 1052
        /// pixels. The 12,000-pixel limit is about 1016 mm, and only the first page is exported.
        /// </summary>
        public static void Export(Dictionary<string,object> scene,string file){var pages=Pages(scene);var page=pages[0];int pixels=(int)Math.Ceiling(Json.Number(page,"width",0)*300/25.4),rows=(int)Math.Ceiling(Json.Number(page,"height",0)*300/25.4);if(pixels>12000||rows>12000)throw new InvalidDataException("Anteprima troppo grande.");using(var bitmap=new Bitmap(pixels,rows)){bitmap.SetResolution(300,300);using(var graphics=Graphics.FromImage(bitmap))Draw(graphics,page);bitmap.Save(file,System.Drawing.Imaging.ImageFormat.Png);}}
        /// <summary>
        /// The printer must be installed and reported available, and every page must match the
        /// shared width and height within 0.8 mm.
        /// </summary>
        public static void ValidateDestination(List<Dictionary<string,object>> pages,SharedPrinter printer){
            if(!PrinterSettings.InstalledPrinters.Cast<string>().Contains(printer.Name))throw new InvalidOperationException("Stampante Windows non disponibile: "+printer.Name);PrinterHealth health=PrinterHealth.Read(printer.Name);if(!health.Available)throw new InvalidOperationException(health.Message);
            foreach(var page in pages)if(Math.Abs(Json.Number(page,"width",0)-printer.Width)>.8||Math.Abs(Json.Number(page,"height",0)-printer.Height)>.8)throw new InvalidDataException("Il foglio ricevuto non corrisponde al formato condiviso.");
        }
        /// <summary>
        /// The result is the larger of the width and height deviations in millimetres. A 350 × 142
        /// paper (88.9 × 36.07 mm) against 89 × 36 gives max(0.1, 0.07) = 0.1.
        /// </summary>
        static double PaperDifference(PaperSize paper,SharedPrinter printer,bool landscape){double paperWidth=(landscape?paper.Height:paper.Width)*.254,paperHeight=(landscape?paper.Width:paper.Height)*.254;return Math.Max(Math.Abs(paperWidth-printer.Width),Math.Abs(paperHeight-printer.Height));}
        /// <summary>
        /// Selection runs in order. A paper whose name matches is used if within 2.5 mm and
        /// otherwise throws. Failing that, the closest paper within 2.5 mm is taken, and the driver
        /// default wins if it is at least as close. If nothing qualifies, a custom size is made.
        /// Landscape is chosen only when the swapped orientation is strictly closer.
        /// </summary>
        internal static PaperSize SelectPaper(IEnumerable<PaperSize> papers,PaperSize defaultPaper,SharedPrinter printer,out bool landscape){
            Func<PaperSize,double> difference=paper=>Math.Min(PaperDifference(paper,printer,false),PaperDifference(paper,printer,true));
            var selected=papers.FirstOrDefault(paper=>paper.PaperName==printer.PaperName);
            if(selected!=null&&difference(selected)>2.5)throw new InvalidDataException("Il formato del driver selezionato non corrisponde al foglio condiviso.");
            if(selected==null){selected=papers.Where(paper=>difference(paper)<=2.5).OrderBy(difference).FirstOrDefault();if(defaultPaper!=null&&difference(defaultPaper)<=2.5&&(selected==null||difference(defaultPaper)<=difference(selected)))selected=defaultPaper;}
            // The custom size rounds millimetres to hundredths of an inch: 89 / 0.254 = 350.4
            // becomes 350, and 36 / 0.254 = 141.7 becomes 142.
            if(selected==null)selected=new PaperSize("Melsavan "+printer.Width+" x "+printer.Height+" mm",(int)Math.Round(printer.Width/.254),(int)Math.Round(printer.Height/.254));
            landscape=PaperDifference(selected,printer,true)<PaperDifference(selected,printer,false);
            return selected;
        }
        /// <summary>
        /// The printable area is in hundredths of an inch. It is swapped only when it fits the
        /// oriented paper (2-unit tolerance) rotated but not as is. Offsets reduce the space left,
        /// and the scale never exceeds 1. An area of 340 × 130 (86.4 × 33.0 mm) with no offsets
        /// gives min(0.97, 0.917) = 0.917 for 89 × 36.
        /// </summary>
        internal static float PrintableScale(RectangleF area,SizeF orientedPaper,float width,float height,float offsetX,float offsetY){bool fitsNormal=area.Width<=orientedPaper.Width+2&&area.Height<=orientedPaper.Height+2,fitsRotated=area.Height<=orientedPaper.Width+2&&area.Width<=orientedPaper.Height+2;bool rotated=!fitsNormal&&fitsRotated;float availableWidth=(rotated?area.Height:area.Width)*.254F-Math.Abs(offsetX),availableHeight=(rotated?area.Width:area.Height)*.254F-Math.Abs(offsetY);return Math.Min(1,Math.Min(availableWidth/width,availableHeight/height));}
        public static void Print(Dictionary<string,object> scene,SharedPrinter printer,string id){
            var pages=Pages(scene);ValidateDestination(pages,printer);int index=0;
            using(var document=new PrintDocument()){
                // StandardPrintController sends the job without a progress dialog.
                document.DocumentName="Melsavan etichetta "+id;document.PrinterSettings.PrinterName=printer.Name;document.PrintController=new StandardPrintController();document.OriginAtMargins=false;
                PaperSize paper=SelectPaper(document.PrinterSettings.PaperSizes.Cast<PaperSize>(),document.DefaultPageSettings.PaperSize,printer,out bool landscape);
                SizeF orientedPaper=new SizeF(landscape?paper.Height:paper.Width,landscape?paper.Width:paper.Height);
                document.DefaultPageSettings.PaperSize=paper;document.DefaultPageSettings.Landscape=landscape;document.DefaultPageSettings.Margins=new Margins(0,0,0,0);
                // The index is shared by the closure and advances once per callback; HasMorePages
                // stays true until every validated page is drawn.
                document.PrintPage+=(sender,e)=>{
                    e.Graphics.PageUnit=GraphicsUnit.Millimeter;
                    // In fit mode only positive offsets move the origin; negative offsets only
                    // reduce the available space inside PrintableScale. A scale of 0 or less means
                    // the offsets consume the whole area.
                    if(printer.FitToPrintable){float offsetX=(float)printer.OffsetX,offsetY=(float)printer.OffsetY;RectangleF area=e.PageSettings.PrintableArea;float width=(float)Json.Number(pages[index],"width",0),height=(float)Json.Number(pages[index],"height",0);float scale=PrintableScale(area,orientedPaper,width,height,offsetX,offsetY);if(scale<=0)throw new InvalidDataException("Calibrazione fuori dall’area stampabile.");e.Graphics.TranslateTransform(Math.Max(0,offsetX),Math.Max(0,offsetY));e.Graphics.ScaleTransform(scale,scale);}
                    else e.Graphics.TranslateTransform(-e.PageSettings.HardMarginX*.254F+(float)printer.OffsetX,-e.PageSettings.HardMarginY*.254F+(float)printer.OffsetY);
                    // Without fit, subtracting the hard margin (converted to millimetres) puts the
                    // origin at the physical paper corner before the calibration offsets are
                    // added.
                    Draw(e.Graphics,pages[index]);index++;e.HasMorePages=index<pages.Count;
                };
                document.Print();
            }
        }
        /// <summary>
        /// A new PrinterSettings is made per installed name, and every size is converted to
        /// millimetres for JSON output.
        /// </summary>
        public static object Installed(){return PrinterSettings.InstalledPrinters.Cast<string>().Select(name=>{var settings=new PrinterSettings{PrinterName=name};return new{name,width=settings.DefaultPageSettings.PaperSize.Width*.254,height=settings.DefaultPageSettings.PaperSize.Height*.254,sizes=settings.PaperSizes.Cast<PaperSize>().Select(s=>new{name=s.PaperName,width=s.Width*.254,height=s.Height*.254}).ToArray()};}).ToArray();}
    }
}
