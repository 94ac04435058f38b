using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Linq;
using Storage;
using TELTANEX.VALRIBEX.Networking;
using TELTANEX.VALRIBEX.Storage;
using TELTANEX.VALRIBEX.Storage.Exceptions;
using TELTANEX.VALRIBEX.Storage.Interfaces;
using TELTANEX.VALRIBEX.TeltaNexEventLog;
using TELTANEX.VALRIBEX.Utils;

namespace TELTANEX.VALRIBEX.TeltaNexApp
{
    /// <summary>
    /// The main window as the device tree's host (IApplication, IMainWindow, IProductHost): it loads the product
    /// catalogue from the products folder beside the program, creates NodeCollectionManager, shows the venue in its
    /// venue view and lets its menu call the tree's entry points.
    /// </summary>
    public partial class MainWindow : IApplication, IMainWindow, IProductHost
    {
        private readonly TreeView _venueView = new TreeView();
        private readonly ProductInfoCollection _products = new ProductInfoCollection();
        private readonly MasterVenueRecallCollection _venueRecalls = new MasterVenueRecallCollection();
        // the Venue menu: the window's other parts add their items to it
        private readonly ToolStripMenuItem _venueMenu = new ToolStripMenuItem("V&enue");

        /// <summary>
        /// The folder of product plug-ins and their .deviceinfo files, beside the program.
        /// </summary>
        public static string ProductsFolder
        {
            get { return Path.Combine(Path.GetDirectoryName(typeof(MainWindow).Assembly.Location), "products"); }
        }

        public ProductInfoCollection Products
        {
            get { return _products; }
        }

        public TreeView VenueView
        {
            get { return _venueView; }
        }

        partial void InitializeVenue()
        {
            _venueView.Dock = DockStyle.Fill;
            _venueView.HideSelection = false;
            Controls.Add(_venueView);
            _venueView.BringToFront();

            ToolStripMenuItem file = (ToolStripMenuItem)_menu.Items[0];
            file.DropDownItems.Insert(0, new ToolStripMenuItem("&Import Venue...", null, delegate { ImportVenueFile(); }));
            file.DropDownItems.Insert(1, new ToolStripMenuItem("E&xport Venue...", null, delegate { ExportVenueFile(); }));
            file.DropDownItems.Insert(2, new ToolStripMenuItem("&Open Device File...", null, delegate { OpenDeviceFile(SelectedAddress()); }));
            file.DropDownItems.Insert(3, new ToolStripMenuItem("&Save Device File...", null, delegate { SaveDeviceFile(SelectedAddress()); }));

            ToolStripMenuItem venue = _venueMenu;
            venue.DropDownItems.Add(new ToolStripMenuItem("Add &Room", null, delegate { AddGroup("Room"); }));
            venue.DropDownItems.Add(new ToolStripMenuItem("Add R&ack", null, delegate { AddGroup("Rack"); }));
            venue.DropDownItems.Add(new ToolStripMenuItem("Add A&rray", null, delegate { AddGroup("Array"); }));
            venue.DropDownItems.Add(new ToolStripMenuItem("Add &Device...", null, delegate { AddDevice(); }));
            venue.DropDownItems.Add(new ToolStripMenuItem("Re&name...", null, delegate { RenameSelected(); }));
            venue.DropDownItems.Add(new ToolStripMenuItem("&Delete", null, delegate { DeleteSelected(); }));
            venue.DropDownItems.Add(new ToolStripMenuItem("&Go Online", null, delegate { NodeCollectionManager.Instance.StartNetwork(); }));
            _menu.Items.Add(venue);

            LoadProducts();
            DeskTopCollection.CreateInstance();
            DeskTopCollection.Instance["CloseNodeForms"] = new NodeEventDelegate(delegate(Node n) { });
            DeskTopCollection.Instance["MainForm"] = this;
            NodeCollectionManager.CreateInstance(IntPtr.Zero, this, this, _products, _prefs.Network,
                Application.StartupPath, _prefs.Sync, null);
            NodeCollectionManager.Instance.Startup(true);
            NodeCollectionManager.Instance.CollectionDataChanged += delegate { RefreshVenueView(); };
            RefreshVenueView();
        }

        // Line arrays and ground stacks (MainWindow.Arrays.cs): where a device goes in its container, its position in the
        // venue view and the venue file, and the containers' circuit connections after a venue is read.
        partial void PlaceInContainer(IVenueDevice device, string groupPath, ref bool add);

        static partial void ShowPosition(TreeNode treeNode, NodeCollection group, IVenueItem item);

        static partial void WritePosition(NodeCollection group, PassiveDevice device, XElement element);

        static partial void ReadPosition(XElement element, IVenueDevice device);

        partial void SetupContainers();

        partial void ShutdownVenue()
        {
            if (NodeCollectionManager.Instance != null)
            {
                NodeCollectionManager.Instance.Shutdown();
                NodeCollectionManager.DestroyInstance();
            }
        }

        #region Product catalogue (IProductHost)

        /// <summary>
        /// Each Node class of the plug-ins in the products folder that names its products ([ProductDefinitionNode]),
        /// with its .deviceinfo, and the passive products of the .deviceinfo files beside the program.
        /// </summary>
        private void LoadProducts()
        {
            if (Directory.Exists(ProductsFolder))
            {
                foreach (string dll in Directory.GetFiles(ProductsFolder, "*.dll"))
                {
                    Assembly a = AssemblyLoader.GetAssembly(dll);
                    foreach (Type t in a.GetTypes())
                    {
                        if (!t.IsSubclassOf(typeof(Node)))
                            continue;
                        foreach (ProductDefinitionNode pdn in t.GetCustomAttributes(typeof(ProductDefinitionNode), false))
                        {
                            for (int i = 0; i < pdn.Products.Length; i++)
                            {
                                ProductInfo pi = new ProductInfo(pdn.Products[i], pdn.NodeManagerClassID, pdn.NodeManagerClassName);
                                pi.GroupName = pdn.Group;
                                pi.AssemblyClassName = t.FullName;
                                pi.DllFileName = dll;
                                pi.ProductDefinitionIndex = (uint)i;
                                pi.VersionString = a.GetName().Version.ToString();
                                pi.VenueViewImage = pdn.SystemViewImages[i];
                                pi.TreeViewImages = new string[] { pdn.TreeViewImages[i] };
                                pi.LoadDeviceInfo();
                                AddProduct(pi);
                            }
                        }
                    }
                }
            }
            PassiveDeviceLoader.LoadPassiveDevices(this, _products);
            LoadingProductsCompleted();
        }

        public void AddProduct(ProductInfo product)
        {
            _products.Add(product);
        }

        public bool AddControl(ControlAttributeInfo controlInfo)
        {
            return false;
        }

        public void AddDeviceSetForm(string dll, Type t, Type[] nodeTypes)
        {
        }

        public void LoadingProductsCompleted()
        {
            SetStatus(_products.Count + " products");
        }

        #endregion

        #region Venue view

        /// <summary>
        /// Shows the venue tree: the groups (folders, rooms, racks, arrays) and their devices.
        /// </summary>
        public void RefreshVenueView()
        {
            _venueView.BeginUpdate();
            _venueView.Nodes.Clear();
            TreeNode root = new TreeNode(TeltaNexStrings.ROOT_WORKGROUP);
            root.Tag = NodeCollectionManager.Instance.RootNodeCollection;
            AddChildren(root, NodeCollectionManager.Instance.RootNodeCollection);
            _venueView.Nodes.Add(root);
            _venueView.ExpandAll();
            _venueView.EndUpdate();
        }

        private static void AddChildren(TreeNode treeNode, NodeCollection nc)
        {
            foreach (object o in nc.Collection)
            {
                IVenueItem item = o as IVenueItem;
                if (item == null)
                    continue;
                TreeNode child = new TreeNode(item.Name);
                child.Tag = item;
                if (item is IAddressableDevice && !((IAddressableDevice)item).Online)
                    child.ForeColor = SystemColors.GrayText;
                treeNode.Nodes.Add(child);
                ShowPosition(child, nc, item);
                NodeCollection group = item as NodeCollection;
                if (group != null)
                    AddChildren(child, group);
            }
        }

        private IVenueItem SelectedItem()
        {
            return _venueView.SelectedNode == null ? null : _venueView.SelectedNode.Tag as IVenueItem;
        }

        private NodeCollection SelectedGroup()
        {
            IVenueItem item = SelectedItem();
            NodeCollection nc = item as NodeCollection;
            if (nc == null && item != null)
                nc = item.Parent as NodeCollection;
            return nc ?? NodeCollectionManager.Instance.RootNodeCollection;
        }

        private ushort SelectedAddress()
        {
            IAddressableDevice d = SelectedItem() as IAddressableDevice;
            return d == null ? (ushort)0 : d.Address;
        }

        private void AddGroup(string kind)
        {
            NodeCollectionManager ncm = NodeCollectionManager.Instance;
            string parent = SelectedGroup().Path;
            string name = ncm.GenerateUniqueName(kind, SelectedGroup());
            if (kind == "Room")
                ncm.AddRoom(parent + TeltaNexStrings.WORKGROUP_SEPARATOR + name, Point.Empty);
            else if (kind == "Rack")
                ncm.AddRack(parent, Point.Empty, name, "");
            else
                ncm.AddArray(parent, Point.Empty, name);
            IsDirty = true;
            RefreshVenueView();
        }

        private void AddDevice()
        {
            List<string> names = new List<string>();
            foreach (ProductInfo pi in _products.NameOrderedCollection)
                names.Add(pi.ProductName);
            string product = Choose("Add Device", names.ToArray(), null);
            if (product != null)
                AddDevice(product, SelectedGroup().Path);
        }

        /// <summary>
        /// Makes a device of a product of the catalogue and puts it in a group of the venue.
        /// </summary>
        public IVenueDevice AddDevice(string productName, string groupPath)
        {
            NodeCollectionManager ncm = NodeCollectionManager.Instance;
            ProductInfo pi = _products[productName];
            IVenueDevice device = ncm.CreateProduct(null, pi.NodeClassName, null, groupPath);
            bool add = true;
            PlaceInContainer(device, groupPath, ref add);
            if (!add)
                return null;
            ncm.AddNode(device, groupPath, false, SyncReasonType.None, FileLoadReasonSubtype.None);
            IsDirty = true;
            RefreshVenueView();
            return device;
        }

        private void RenameSelected()
        {
            IVenueItem item = SelectedItem();
            if (item == null)
                return;
            TextBox box = new TextBox();
            box.Text = item.Name;
            box.Dock = DockStyle.Top;
            string name = AskFor("Rename", box, delegate { return box.Text; });
            if (name != null)
            {
                NodeCollectionManager.Instance.ChangeElementName(item, name);
                RefreshVenueView();
            }
        }

        private void DeleteSelected()
        {
            IVenueItem item = SelectedItem();
            if (item is NodeCollection)
                NodeCollectionManager.Instance.Delete((NodeCollection)item);
            else if (item is Node)
                NodeCollectionManager.Instance.Delete((Node)item);
            else if (item is IVenueDevice)
                NodeCollectionManager.Instance.RemoveNode((IVenueDevice)item);
            IsDirty = true;
            RefreshVenueView();
        }

        #endregion

        #region Venue files (IApplication)

        /// <summary>
        /// Asks for a venue file and exports the venue to it.
        /// </summary>
        public void ExportVenueFile()
        {
            string file = AskFile(new SaveFileDialog(), ".venue", "Venue File|*.venue");
            if (file != null)
                ExportVenueFile(file);
        }

        /// <summary>
        /// The file the user picks in a file dialog (disposed here), or null when the dialog is cancelled.
        /// </summary>
        private string AskFile(FileDialog dlg, string defaultExt, string filter)
        {
            using (dlg)
            {
                dlg.DefaultExt = defaultExt;
                dlg.Filter = filter;
                return dlg.ShowDialog(this) == DialogResult.OK ? dlg.FileName : null;
            }
        }

        /// <summary>
        /// Writes the venue: its groups (NodeCollection.ToXml), its HiQnet devices (&lt;NODE&gt; with Node.ToXml, the
        /// form LoadVenueFileNodes reads) and its passive devices (PassiveDevice.ToXml).
        /// </summary>
        public void ExportVenueFile(string fileName)
        {
            XElement groups = new XElement("Groups");
            XElement passives = new XElement("PassiveDevices");
            StringBuilder nodes = new StringBuilder();
            using (XmlTextWriter w = new XmlTextWriter(new StringWriter(nodes)))
            {
                w.WriteStartElement("Nodes");
                WriteVenueItems(NodeCollectionManager.Instance.RootNodeCollection, groups, passives, w);
                w.WriteEndElement();
            }
            XElement venue = new XElement("Venue", new XAttribute("Version", 1), groups, XElement.Parse(nodes.ToString()), passives);
            WriteVenuePresets(venue);
            ExportAccessControl(venue);
            venue.Save(fileName);
            IsDirty = false;
        }

        private static void WriteVenueItems(NodeCollection nc, XElement groups, XElement passives, XmlTextWriter nodes)
        {
            foreach (object o in nc.Collection)
            {
                NodeCollection group = o as NodeCollection;
                Node node = o as Node;
                PassiveDevice passive = o as PassiveDevice;
                if (group != null)
                {
                    groups.Add(group.ToXml());
                    WriteVenueItems(group, groups, passives, nodes);
                }
                else if (node != null)
                {
                    nodes.WriteStartElement("NODE");
                    nodes.WriteAttributeString("Path", nc.Path);
                    node.ToXml(nodes);
                    nodes.WriteEndElement();
                }
                else if (passive != null)
                {
                    XElement p = passive.ToXml();
                    p.SetAttributeValue("Path", nc.Path);
                    WritePosition(nc, passive, p);
                    passives.Add(p);
                }
            }
        }

        /// <summary>
        /// Asks for a venue file and imports it in place of the venue.
        /// </summary>
        public void ImportVenueFile()
        {
            string file = AskFile(new OpenFileDialog(), ".venue", "Venue File|*.venue");
            if (file != null)
                ImportVenueFile(file);
        }

        /// <summary>
        /// Replaces the venue with a venue file's: the groups (NodeCollection.FromXml), the HiQnet devices
        /// (LoadVenueFileNodes, which skips and logs a device it cannot make) and the passive devices.
        /// </summary>
        public void ImportVenueFile(string fileName)
        {
            NodeCollectionManager ncm = NodeCollectionManager.Instance;
            XElement venue = XElement.Load(fileName);
            ncm.ClearRootNodeCollection();
            ncm.LoadingXML = true;
            try
            {
                foreach (XElement group in venue.Element("Groups").Elements("Group"))
                    NodeCollection.FromXml(group, group.Attribute("Name").Value, 1, 1.0);

                // each device goes back into the group (room, rack, array) the export found it in
                Dictionary<ushort, string> paths = new Dictionary<ushort, string>();
                foreach (XElement n in venue.Element("Nodes").Elements("NODE"))
                    paths[Convert.ToUInt16(n.Element("Node").Attribute("Address").Value)] = n.Attribute("Path").Value;
                string file = fileName;
                foreach (Node node in NodeCollectionManager.LoadVenueFileNodes(ref file, null, null))
                    ncm.AddNode(node, paths[node.Address], false, SyncReasonType.FileLoadReason, FileLoadReasonSubtype.VenueFileLoadReason);

                foreach (XElement p in venue.Element("PassiveDevices").Elements("passiveDevice"))
                {
                    try
                    {
                        using (XmlTextReader r = new XmlTextReader(new StringReader(p.ToString())))
                        {
                            r.Read();
                            IVenueDevice d = NodeCollectionManager.CreateProduct(p.Attribute("Name").Value, p.Attribute("ClassName").Value, 0, false, r, false, p.Attribute("Path").Value);
                            ReadPosition(p, d);
                            ncm.AddNode(d, p.Attribute("Path").Value, false, SyncReasonType.FileLoadReason, FileLoadReasonSubtype.VenueFileLoadReason);
                        }
                    }
                    catch (StorageNodeException e)
                    {
                        RenriRa.Log(e);
                    }
                }
                SetupContainers();
            }
            finally
            {
                ncm.LoadingXML = false;
            }
            ReadVenuePresets(venue);
            ImportAccessControl(venue);
            IsDirty = false;
            RefreshVenueView();
        }

        public MemoryStream ResolveImportedPanelConflicts(MemoryStream venueStream)
        {
            return venueStream;
        }

        #endregion

        #region Device files (IDeviceFileHandler)

        public void SaveDeviceFile(ushort address)
        {
            string file = AskFile(new SaveFileDialog(), ".device", "");
            if (file != null)
                SaveDeviceFile(address, file);
        }

        public bool SaveDeviceFile(ushort address, string fileName)
        {
            Node node = NodeCollectionManager.Instance.GetNodeByAddress(address);
            return node != null && node.SaveXml(fileName);
        }

        public void OpenDeviceFile(ushort address)
        {
            string file = AskFile(new OpenFileDialog(), ".device", "");
            if (file != null)
                OpenDeviceFile(address, file);
        }

        public bool OpenDeviceFile(ushort address, string fileName)
        {
            Node node = NodeCollectionManager.Instance.GetNodeByAddress(address);
            return node != null && node.LoadXml(fileName);
        }

        #endregion

        #region IApplication

        public MasterVenueRecallCollection VenueRecalls
        {
            get { return _venueRecalls; }
        }

        public bool IgnoreUndo { get; set; }

        public bool AllowAddNewVenue { get; set; }

        public bool RecycleWindows
        {
            get { return false; }
        }

        public bool IsOpeningMultiplePanels { get; set; }

        public void UpdateEditMenus()
        {
        }

        public void DisableMenuShortcuts()
        {
            _menu.Enabled = false;
        }

        public void EnableMenuShortcuts()
        {
            _menu.Enabled = true;
        }

        public Rectangle GetCurrentVenueViewRectangle()
        {
            return _venueView.ClientRectangle;
        }

        public DialogResult ClickToolsOptionsForm(object sender, EventArgs e, OptionsForms formToShow)
        {
            return DialogResult.Cancel;
        }

        public void HostForm(FormProxy formProxy)
        {
        }

        public void HostForm(FormState formState)
        {
        }

        public void HostForm(IFormPane formPane, FormState formState)
        {
        }

        public bool NavigateToVenue(string venuePath)
        {
            foreach (TreeNode n in _venueView.Nodes)
            {
                TreeNode found = Find(n, venuePath);
                if (found != null)
                {
                    _venueView.SelectedNode = found;
                    return true;
                }
            }
            return false;
        }

        private static TreeNode Find(TreeNode n, string path)
        {
            IVenueItem item = n.Tag as IVenueItem;
            if (item != null && item.Path == path)
                return n;
            foreach (TreeNode c in n.Nodes)
            {
                TreeNode found = Find(c, path);
                if (found != null)
                    return found;
            }
            return null;
        }

        public bool NavigateToPanel(FormState formState)
        {
            return false;
        }

        public bool IsPanelActive(FormId formId)
        {
            return false;
        }

        public bool PreFormLaunchAccessCheck(Node n)
        {
            return true;
        }

        public void DockFormBaseWindows()
        {
        }

        public FormProxy GetForm(FormId formId)
        {
            return null;
        }

        public FormProxy FindForm(FormId formId)
        {
            return null;
        }

        public void ReplacePanel(FormProxy newProxy)
        {
        }

        public void CloseForm(FormId formToClose, bool closeChildren, bool closeDesigner)
        {
        }

        public void CloseNodeForms(ushort nodeId)
        {
        }

        #endregion

        #region IMainWindow

        IPreferences IMainWindow.Prefs
        {
            get { return _prefs; }
        }

        public int TopLocation
        {
            get { return Top; }
        }

        public int LeftLocation
        {
            get { return Left; }
        }

        public int RibbonHeight
        {
            get { return _menu.Height; }
        }

        public int RibbonWidth
        {
            get { return _menu.Width; }
        }

        #endregion
    }
}
