using System.Collections.Generic;
using System.Windows.Forms;
using TELTANEX.VALRIBEX.Storage;

namespace TELTANEX.VALRIBEX.TeltaNexApp
{
    /// <summary>
    /// The main window's Venue > Copy Settings / Paste Settings: the selected device's state variables go to the
    /// clipboard as venue XML (SV_XmlConverter.ConvertToXml) and come back onto the venue's devices (DecodeXml).
    /// </summary>
    public partial class MainWindow
    {
        private void InitializeRest()
        {
            ToolStripMenuItem venue = (ToolStripMenuItem)_menu.Items[_menu.Items.Count - 1];
            venue.DropDownItems.Add(new ToolStripMenuItem("&Copy Settings", null, delegate { CopySettings(); }));
            venue.DropDownItems.Add(new ToolStripMenuItem("&Paste Settings", null, delegate { PasteSettings(); }));
        }

        private void CopySettings()
        {
            Node node = SelectedItem() as Node;
            if (node == null)
                return;
            List<StateVariable> svs = new List<StateVariable>();
            foreach (VirtualDevice vd in node.VirtualDevices)
                AddStateVariables(vd, svs);
            if (svs.Count > 0)
                Clipboard.SetText(SV_XmlConverter.ConvertToXml(svs));
        }

        private static void AddStateVariables(Storage.Object o, List<StateVariable> svs)
        {
            foreach (StateVariable sv in o.StateVariables.IDOrderedCollection)
                svs.Add(sv);
            foreach (Storage.Object child in o.Objects)
                AddStateVariables(child, svs);
        }

        private void PasteSettings()
        {
            if (Clipboard.ContainsText())
                SV_XmlConverter.DecodeXml(Clipboard.GetText());
        }
    }
}
