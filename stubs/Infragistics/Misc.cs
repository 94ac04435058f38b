// Stands in for the Infragistics.Win.Misc controls (Infragistics NetAdvantage for Windows Forms, no package to be had)
// that the sync dialogs use: UltraButton, UltraExpandableGroupBox and its panel, over plain WinForms controls.
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Infragistics.Win.Misc
{
    /// <summary>
    /// A button showing its Appearance: back colour, and the image scaled to ImageSize on the side ImageHAlign names.
    /// </summary>
    public class UltraButton : Button
    {
        private Appearance _appearance = new Appearance();
        private Size _imageSize = Size.Empty;

        /// <summary>
        /// Later changes to the Appearance object's own properties are not shown; only setting
        /// Appearance or ImageSize applies them here, unlike Infragistics, whose appearances notify
        /// their control.
        /// </summary>
        public Appearance Appearance
        {
            get { return _appearance; }
            set { _appearance = value; ApplyAppearance(); }
        }

        public Size ImageSize
        {
            get { return _imageSize; }
            set { _imageSize = value; ApplyAppearance(); }
        }

        private void ApplyAppearance()
        {
            if (_appearance.BackColor != Color.Empty)
            {
                BackColor = _appearance.BackColor;
            }
            TextAlign = _appearance.TextAlignment;
            ImageAlign = _appearance.ImageAlignment;
            Image image = _appearance.Image as Image;
            if (image != null && _imageSize != Size.Empty && image.Size != _imageSize)
            {
                image = new Bitmap(image, _imageSize);
            }
            Image = image;
        }
    }

    /// <summary>
    /// A group box that folds to its header (a click on the header toggles it): collapsed it is header high,
    /// expanded it takes ExpandedSize and shows its panel.
    /// </summary>
    public class UltraExpandableGroupBox : GroupBox, ISupportInitialize
    {
        private const int HeaderHeight = 21;
        private Appearance _appearance = new Appearance();
        private bool _expanded = true;
        private Size _expandedSize = Size.Empty;
        private bool _initializing;

        public event EventHandler ExpandedStateChanged;

        public UltraExpandableGroupBox()
        {
            MouseClick += delegate(object sender, MouseEventArgs e)
            {
                if (e.Y < HeaderHeight)
                {
                    Expanded = !Expanded;
                }
            };
        }

        public Appearance Appearance
        {
            get { return _appearance; }
            set
            {
                _appearance = value;
                if (_appearance.BackColor != Color.Empty)
                {
                    BackColor = _appearance.BackColor;
                }
            }
        }

        public Size ExpandedSize
        {
            get { return _expandedSize; }
            set { _expandedSize = value; }
        }

        public bool Expanded
        {
            get { return _expanded; }
            set
            {
                if (_expanded == value)
                {
                    return;
                }
                _expanded = value;
                if (!_initializing)
                {
                    ApplyExpanded();
                }
                if (ExpandedStateChanged != null)
                {
                    ExpandedStateChanged(this, EventArgs.Empty);
                }
            }
        }

        public void BeginInit()
        {
            _initializing = true;
        }

        public void EndInit()
        {
            _initializing = false;
            ApplyExpanded();
        }

        private void ApplyExpanded()
        {
            if (_expanded)
            {
                Size = _expandedSize;
            }
            else
            {
                Size = new Size(Width, HeaderHeight);
            }
            foreach (Control control in Controls)
            {
                UltraExpandableGroupBoxPanel panel = control as UltraExpandableGroupBoxPanel;
                if (panel != null)
                {
                    panel.Location = new Point(3, HeaderHeight - 2);
                    panel.Size = new Size(Width - 6, Math.Max(0, Height - HeaderHeight));
                    panel.Visible = _expanded;
                }
            }
        }
    }

    /// <summary>
    /// The part of an UltraExpandableGroupBox that folds away.
    /// </summary>
    public class UltraExpandableGroupBoxPanel : Panel
    {
    }
}
