/*
 * Two WinForms controls for a card-style layout: a tab control whose pages fill the whole control
 * with no tab strip or frame inset, and a white padded panel with a thin rounded outline.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Melsavan.Connector {
    public sealed class CleanTabs:TabControl {
        public override Rectangle DisplayRectangle=>new Rectangle(0,0,this.Width,this.Height);
        const int TCM_ADJUSTRECT=0x1328;
        /// <summary>
        /// Answering TCM_ADJUSTRECT here, without passing it to the base procedure, leaves the page
        /// rectangle unadjusted, so no header or border inset is applied.
        /// </summary>
        protected override void WndProc(ref Message m){if(m.Msg==TCM_ADJUSTRECT)m.Result=System.IntPtr.Zero;else base.WndProc(ref m);}
    }
    public sealed class RoundCard:Panel{
        public RoundCard(){BackColor=Color.White;Padding=new Padding(22);Margin=new Padding(0,0,16,18);}
        /// <summary>
        /// Each corner arc has diameter 30 and is inset by 1 so the right and bottom strokes stay
        /// inside the client area; a width of 200 puts the top-right arc at x 169.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e){base.OnPaint(e);e.Graphics.SmoothingMode=SmoothingMode.AntiAlias;using(var path=new GraphicsPath()){int d=30;path.AddArc(0,0,d,d,180,90);path.AddArc(Width-d-1,0,d,d,270,90);path.AddArc(Width-d-1,Height-d-1,d,d,0,90);path.AddArc(0,Height-d-1,d,d,90,90);path.CloseFigure();using(var pen=new Pen(Color.FromArgb(218,229,240)))e.Graphics.DrawPath(pen,path);}}
    }
}
