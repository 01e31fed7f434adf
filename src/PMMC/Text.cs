using System;
using System.Drawing;

namespace RemoteDisplay.PMMC
{
    /// <summary>
    /// Text on the screen, in a fixed-width font, from a cursor that moves one line down each print.
    /// </summary>
    public class Text
    {
        private Gfx _gfx;
        private Font font = new Font(FontFamily.GenericMonospace, 8);
        private int cursorY;

        public Text(Gfx gfx)
        {
            _gfx = gfx;
        }
        public void print(string s)
        {
            lock (_gfx) {
                using (Graphics g = Graphics.FromImage(_gfx.Screen)) g.DrawString(s, font, Brushes.White, 0, cursorY);
            }
            cursorY += font.Height;
        }
        /// <summary>
        /// Sends text to the display, with the cursor at the top left.
        /// </summary>
        public void toDisplay()
        {
            cursorY = 0;
        }
    }
}
