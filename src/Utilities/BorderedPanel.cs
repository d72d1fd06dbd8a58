/*
 * A panel that draws its own one-pixel frame in a replaceable pen in place of the built-in border.
 */
using System.Drawing;
using System.Windows.Forms;

namespace LanleTro.Utilities
{
    class BorderedPanel : Panel
    {
        /// <summary>
        /// Shared black pen by default; set it through changeColor so the panel repaints.
        /// </summary>
        public Pen penColor = Pens.Black;
        public BorderedPanel()
        {
            BorderStyle = BorderStyle.None;
        }

        public void changeColor(Pen newColor)
        {
            penColor = newColor;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Rectangle rectangle = this.ClientRectangle;
            // DrawRectangle covers width+1 by height+1 pixels, so shrinking by one keeps the right
            // and bottom edges visible; a 100x50 client draws from 0 to 99 and from 0 to 49.
            rectangle.Width -= 1;
            rectangle.Height -= 1;
            e.Graphics.DrawRectangle(penColor, rectangle);
        }
    }
}
