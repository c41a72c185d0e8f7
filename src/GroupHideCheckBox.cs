using System.Drawing;
using System.Windows.Forms;

namespace CounterExplorer
{
	public class GroupHideCheckBox : CheckBox
	{
        public GroupHideCheckBox()
		{
            SetStyle(ControlStyles.UserPaint, true);
            SetStyle(ControlStyles.AllPaintingInWmPaint, true);
        }
        protected override void OnPaint(PaintEventArgs pevent)
        {
            base.OnPaint(pevent);

            if (Checked)
            {
                // The 16x16 fill hides the standard check box glyph that base.OnPaint drew,
                // leaving any caption text beyond it visible.
                pevent.Graphics.FillRectangle(new SolidBrush(BackColor), new Rectangle(0, 0, 16, 16));    // 背景塗りつぶし
                // Points (3,4), (7,8), (11,4) make a downward V: expanded.
                pevent.Graphics.DrawLines(new Pen(Color.Black, 2), new Point[] { new Point(3, 4), new Point(7, 8), new Point(11, 4) });
            }
            else
            {
                pevent.Graphics.FillRectangle(new SolidBrush(BackColor), new Rectangle(0, 0, 16, 16));    // 背景塗りつぶし
                // Points (5,3), (9,7), (5,11) make a rightward arrow: collapsed.
                pevent.Graphics.DrawLines(new Pen(Color.Black, 2), new Point[] { new Point(5, 3), new Point(9, 7), new Point(5, 11) });
            }

        }

    }
}
