using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace TelegramPCController
{
    /// <summary>
    /// The dark theme shared by every screen.
    /// </summary>
    public static class ThemeManager
    {
        public static readonly Color Background = Color.FromArgb(24, 26, 33);
        public static readonly Color CardBackground = Color.FromArgb(32, 35, 44);
        public static readonly Color InputBackground = Color.FromArgb(16, 18, 24);
        public static readonly Color TextColor = Color.FromArgb(220, 223, 230);
        public static readonly Color LightText = Color.FromArgb(245, 246, 250);
        public static readonly Color GrayText = Color.FromArgb(150, 155, 168);
        public static readonly Color MutedText = Color.FromArgb(105, 110, 122);
        public static readonly Color PrimaryColor = Color.FromArgb(67, 97, 238);
        public static readonly Color PrimaryLight = Color.FromArgb(76, 201, 240);
        public static readonly Color SuccessColor = Color.FromArgb(16, 185, 129);
        public static readonly Color WarningColor = Color.FromArgb(245, 158, 11);
        public static readonly Color DangerColor = Color.FromArgb(239, 68, 68);

        /// <summary>
        /// Gives the control the card colour and rounded corners of the given radius, kept on
        /// every resize.
        /// </summary>
        public static void ApplyCardStyle(Control control, int radius)
        {
            control.BackColor = CardBackground;
            // Each call subscribes a new handler, so styling one control twice makes every resize
            // clip it twice with the same shape.
            control.Resize += (s, e) => SetRoundRegion(control, radius);
            SetRoundRegion(control, radius);
        }

        private static void SetRoundRegion(Control control, int radius)
        {
            // A control that is not yet laid out has nothing to clip; the Resize handler sets the
            // region once it has a size.
            if (control.Width <= 0 || control.Height <= 0) return;
            // Each corner is a quarter of a d×d ellipse; radius 8 gives 16×16 squares in the four
            // corners.
            int d = radius * 2;
            using (var path = new GraphicsPath())
            {
                // The arcs go clockwise from the top-left. Consecutive arcs in one figure are
                // joined by straight lines, which form the edges, and CloseFigure draws the left
                // edge.
                path.AddArc(0, 0, d, d, 180, 90);
                path.AddArc(control.Width - d, 0, d, d, 270, 90);
                path.AddArc(control.Width - d, control.Height - d, d, d, 0, 90);
                path.AddArc(0, control.Height - d, d, d, 90, 90);
                path.CloseFigure();
                control.Region = new Region(path);
            }
        }

        public static void ApplyButtonStyle(Button button, bool primary)
        {
            button.FlatStyle = FlatStyle.Flat;
            // Secondary buttons share the card colour, so only their 1-px MutedText border sets
            // them apart.
            button.FlatAppearance.BorderSize = primary ? 0 : 1;
            button.FlatAppearance.BorderColor = MutedText;
            button.BackColor = primary ? PrimaryColor : CardBackground;
            button.ForeColor = primary ? LightText : TextColor;
            button.Cursor = Cursors.Hand;
        }

        public static void ApplyTextBoxStyle(TextBox textBox)
        {
            textBox.BorderStyle = BorderStyle.FixedSingle;
            textBox.BackColor = InputBackground;
            textBox.ForeColor = TextColor;
        }

        public static void ApplyCheckBoxStyle(CheckBox checkBox)
        {
            checkBox.ForeColor = TextColor;
            checkBox.BackColor = Background;
            checkBox.Cursor = Cursors.Hand;
        }
    }
}
