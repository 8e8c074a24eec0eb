using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace GaltaLia
{
    /// <summary>The one look every window shares: colours, fonts and buttons.</summary>
    internal static class Theme
    {
        public static readonly Color Accent = Color.FromArgb(0xC0, 0x39, 0x2B);
        public static readonly Color Ink = Color.FromArgb(0x22, 0x22, 0x22);
        public static readonly Color Muted = Color.FromArgb(0x70, 0x70, 0x70);
        static readonly Color Paper = Color.FromArgb(0xFA, 0xF8, 0xF5);

        /// <summary>Malgun Gothic on Windows; where it is missing, the first Korean font found.</summary>
        static readonly string Family = new[] { "Malgun Gothic", "맑은 고딕", "NanumGothic", "나눔고딕" }
            .FirstOrDefault(n => FontFamily.Families.Any(f => f.Name == n)) ?? SystemFonts.MessageBoxFont.FontFamily.Name;

        /// <summary>
        /// These fonts are shared by every window, so disposing one breaks the others.
        /// </summary>
        public static readonly Font Body = new Font(Family, 9f);
        public static readonly Font Bold = new Font(Family, 10.5f, FontStyle.Bold);
        public static readonly Font Big = new Font(Family, 15f, FontStyle.Bold);

        /// <summary>
        /// Set on the form, the font and colours carry to child controls that set none of their
        /// own. Call it before adding controls that should keep a font of their own.
        /// </summary>
        public static void Apply(Form f)
        {
            f.Font = Body;
            f.BackColor = Paper;
            f.ForeColor = Ink;
            f.StartPosition = FormStartPosition.CenterScreen;
        }

        public static Button Btn(string text, bool accent)
        {
            // AutoSize with a MinimumSize keeps short labels at 84×30 while longer text widens the
            // button. UseVisualStyleBackColor must be false, or the flat button ignores BackColor.
            var b = new Button
            {
                Text = text,
                AutoSize = true,
                MinimumSize = new Size(84, 30),
                Padding = new Padding(6, 2, 6, 2),
                FlatStyle = FlatStyle.Flat,
                BackColor = accent ? Accent : Color.White,
                ForeColor = accent ? Color.White : Ink,
                UseVisualStyleBackColor = false
            };
            b.FlatAppearance.BorderColor = accent ? Accent : Color.FromArgb(0xC8, 0xC8, 0xC8);
            return b;
        }
    }
}
