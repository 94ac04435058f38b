// Stands in for the Infragistics.Win types (Infragistics NetAdvantage for Windows Forms, no package to be had)
// that the event log grid sets: Appearance and the enums of its layout.
using System.Drawing;

namespace Infragistics.Win
{
    /// <summary>
    /// Colours and text trimming of a grid part; the grid applies them to its WinForms cell styles.
    /// </summary>
    public class Appearance
    {
        public Appearance()
        {
            BackColor = Color.Empty;
            BackColor2 = Color.Empty;
            BorderColor = Color.Empty;
            ForeColor = Color.Empty;
        }

        public Color BackColor { get; set; }
        public Color BackColor2 { get; set; }
        public GradientAlignment BackGradientAlignment { get; set; }
        public GradientStyle BackGradientStyle { get; set; }
        public Color BorderColor { get; set; }
        public Color ForeColor { get; set; }
        public TextTrimming TextTrimming { get; set; }
    }

    public enum DefaultableBoolean { Default, True, False }

    public enum UIElementBorderStyle { Default, None, Solid, Dotted }

    public enum GradientStyle { Default, None, Vertical, Horizontal }

    public enum GradientAlignment { Default, Element }

    public enum TextTrimming { Default, None, EllipsisCharacter }

    public enum HeaderStyle { Default, Standard, WindowsXPCommand }

    public enum AutoCompleteMode { Default, None, Append }
}
