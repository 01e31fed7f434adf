using System;
using System.Drawing;

namespace RemoteDisplay.PMMC
{
    /// <summary>
    /// The screen: a bitmap that Form1 shows. Whoever draws on it or shows it locks this object.
    /// </summary>
    public class Gfx
    {
        private Color background = Color.Black;

        public Gfx()
        {
            Screen = new Bitmap(320, 240);
        }
        public Bitmap Screen { get; private set; }

        /// <summary>
        /// Mode 0 is 128 x 64, 1 is 240 x 128 and 2 is 320 x 240. Any other mode leaves the screen
        /// as it is.
        /// </summary>
        public void ScreenMode(int mode)
        {
            Size size;
            switch (mode) {
                case 0: size = new Size(128, 64); break;
                case 1: size = new Size(240, 128); break;
                case 2: size = new Size(320, 240); break;
                default: return;
            }
            lock (this) {
                Screen.Dispose();
                Screen = new Bitmap(size.Width, size.Height);
            }
            Cls();
        }
        public void Cls()
        {
            lock (this) {
                using (Graphics g = Graphics.FromImage(Screen)) g.Clear(background);
            }
        }
    }
}
