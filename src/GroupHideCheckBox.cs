/*
 * Paints a 16×16 glyph over the standard check box: after default drawing, that square is refilled
 * with BackColor and a downward chevron is drawn when Checked, a rightward one otherwise.
 */
using System.Drawing;
using System.Windows.Forms;

namespace CounterExplorer
{
	public class GroupHideCheckBox : CheckBox
	{
        public GroupHideCheckBox()
		{
            SetStyle(ControlStyles.UserPaint, true);
            // Skips the separate background-erase step, which reduces flicker.
            SetStyle(ControlStyles.AllPaintingInWmPaint, true);
        }
        protected override void OnPaint(PaintEventArgs pevent)
        {
            // Base painting runs first so the caption is drawn, then its box is covered.
            base.OnPaint(pevent);

            if (Checked)
            {
                using (var brush = new SolidBrush(BackColor)) pevent.Graphics.FillRectangle(brush, new Rectangle(0, 0, 16, 16));    // 背景塗りつぶし
                // (3,4)→(7,8)→(11,4) forms a V pointing down.
                using (var pen = new Pen(Color.Black, 2)) pevent.Graphics.DrawLines(pen, new Point[] { new Point(3, 4), new Point(7, 8), new Point(11, 4) });
            }
            else
            {
                using (var brush = new SolidBrush(BackColor)) pevent.Graphics.FillRectangle(brush, new Rectangle(0, 0, 16, 16));    // 背景塗りつぶし
                // (5,3)→(9,7)→(5,11) points right.
                using (var pen = new Pen(Color.Black, 2)) pevent.Graphics.DrawLines(pen, new Point[] { new Point(5, 3), new Point(9, 7), new Point(5, 11) });
            }

        }

    }
}
