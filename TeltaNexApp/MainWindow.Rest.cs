using System.Collections.Generic;
using System.Windows.Forms;
using TELTANEX.VALRIBEX.Storage;

namespace TELTANEX.VALRIBEX.TeltaNexApp
{
    /// <summary>
    /// The main window's Venue > Copy Settings / Paste Settings: the state variables of the selected device's audio
    /// virtual device (1) go to the clipboard as venue XML (SV_XmlConverter.ConvertToXml, whose merge grows steeply
    /// with their number) and come back onto the venue's devices (DecodeXml).
    /// </summary>
    public partial class MainWindow
    {
        private void InitializeRest()
        {
            _venueMenu.DropDownItems.Add(new ToolStripMenuItem("&Copy Settings", null, delegate { CopySettings(); }));
            _venueMenu.DropDownItems.Add(new ToolStripMenuItem("&Paste Settings", null, delegate { PasteSettings(); }));
        }

        private void CopySettings()
        {
            Node node = SelectedItem() as Node;
            if (node == null)
                return;
            List<StateVariable> svs = new List<StateVariable>();
            AddStateVariables(node.VirtualDevices[1], svs);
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
