// Stands in for the Infragistics.Win types (Infragistics NetAdvantage for Windows Forms, no package to be had)
// that the event log grid and the sync dialogs set: Appearance and the enums of the grid layout and of the buttons.
using System;
using System.Drawing;

namespace Infragistics.Win
{
    /// <summary>
    /// Colours and text trimming of a grid part; the grid applies them to its WinForms cell styles.
    /// A button takes its back colour, image and the image's and text's horizontal alignment.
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
        public object Image { get; set; }
        public HAlign ImageHAlign { get; set; }

        public string TextHAlignAsString
        {
            get { return TextHAlign.ToString(); }
            set { TextHAlign = (HAlign)Enum.Parse(typeof(HAlign), value); }
        }

        internal HAlign TextHAlign { get; private set; }

        internal ContentAlignment TextAlignment
        {
            get { return ToContentAlignment(TextHAlign); }
        }

        internal ContentAlignment ImageAlignment
        {
            get { return ToContentAlignment(ImageHAlign); }
        }

        private static ContentAlignment ToContentAlignment(HAlign align)
        {
            switch (align)
            {
                case HAlign.Left:
                    return ContentAlignment.MiddleLeft;
                case HAlign.Right:
                    return ContentAlignment.MiddleRight;
                default:
                    return ContentAlignment.MiddleCenter;
            }
        }
    }

    public enum HAlign { Default, Left, Center, Right }

    public enum DefaultableBoolean { Default, True, False }

    public enum UIElementBorderStyle { Default, None, Solid, Dotted }

    public enum GradientStyle { Default, None, Vertical, Horizontal }

    public enum GradientAlignment { Default, Element }

    public enum TextTrimming { Default, None, EllipsisCharacter }

    public enum HeaderStyle { Default, Standard, WindowsXPCommand }

    public enum AutoCompleteMode { Default, None, Append }
}
