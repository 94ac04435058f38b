/*
 * Describes, as a single attribute per class, the node manager class a node type maps to, its
 * group, the product names it serves, and the image names for its toolbox, system view, wiring and
 * tree views. The third constructor splits a list of class ids and names into a primary entry and
 * secondary ones. The two string methods render those secondary lists as comma-separated text.
 */
namespace TELTANEX.VALRIBEX.Storage
{
    using System;
    using System.Diagnostics.CodeAnalysis;

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class ProductDefinitionNode : Attribute
    {
        public ushort NodeManagerClassID;
        public string NodeManagerClassName;
        public string Group = "";
        public string[] Products;
        public string[] ToolBoxImages;
        public string[] SystemViewImages;
        public string[] WireingImages;
        public string[] TreeViewImages;
        // Add additional class information to support associating multiple data types with a single node object
        public ushort[] SecondaryClassIDs;
        public string[] SecondaryClassNames;

        /// <summary>
        /// Because this constructor is private, the public constructors are the only way to apply
        /// the attribute.
        /// </summary>
        private ProductDefinitionNode() : base() { }

        public ProductDefinitionNode(ushort nodeManagerClassID, string nodeManagerClassName, string group,
            string product, string toolBoxImage, string systemViewImage, string wireingImage, string treeViewImage)
        {
            NodeManagerClassID = nodeManagerClassID;
            NodeManagerClassName = nodeManagerClassName;
            Group = group;
            // Each single value is wrapped in a one-element array, so the fields have the same
            // shape as in the multi-product constructors.
            Products = new string[1];
            Products[0] = product;
            ToolBoxImages = new string[1];
            SystemViewImages = new string[1];
            WireingImages = new string[1];
            TreeViewImages = new string[1];
            ToolBoxImages[0] = toolBoxImage;
            SystemViewImages[0] = systemViewImage;
            WireingImages[0] = wireingImage;
            TreeViewImages[0] = treeViewImage;
        }

        public ProductDefinitionNode(ushort nodeManagerClassID, string nodeManagerClassName, string group,
            string[] products, string[] toolBoxImages, string[] systemViewImages, string[] wireingImages, string[] treeViewImages)
        {
            NodeManagerClassID = nodeManagerClassID;
            NodeManagerClassName = nodeManagerClassName;
            Group = group;
            Products = new string[products.Length];
            // The fields end up referring to the caller's arrays themselves, so later changes to
            // those arrays show through here.
            Products = products;
            ToolBoxImages = new string[toolBoxImages.Length];
            SystemViewImages = new string[systemViewImages.Length];
            WireingImages = new string[wireingImages.Length];
            TreeViewImages = new string[treeViewImages.Length];
            ToolBoxImages = toolBoxImages;
            SystemViewImages = systemViewImages;
            WireingImages = wireingImages;
            TreeViewImages = treeViewImages;
        }

        public ProductDefinitionNode(ushort[] classIDs, string[] classNames, string group,
            string[] products, string[] toolBoxImages, string[] systemViewImages, string[] wireingImages, string[] treeViewImages)
        {
            // The first class id and name are the primary ones and the rest become secondary; for
            // example, classIDs {10, 20, 30} gives primary 10 and secondary {20, 30}. classIDs
            // must not be empty, and classNames needs at least as many entries as classIDs, or the
            // indexing throws.
            NodeManagerClassID = classIDs[0];
            NodeManagerClassName = classNames[0];
            SecondaryClassIDs = new ushort[classIDs.Length - 1];
            SecondaryClassNames = new string[classNames.Length - 1];
            for (int i = 0; i < (classIDs.Length - 1); i++)
            {
                SecondaryClassIDs[i] = classIDs[i + 1];
                SecondaryClassNames[i] = classNames[i + 1];
            }
            Group = group;
            Products = new string[products.Length];
            Products = products;
            ToolBoxImages = new string[toolBoxImages.Length];
            SystemViewImages = new string[systemViewImages.Length];
            WireingImages = new string[wireingImages.Length];
            TreeViewImages = new string[treeViewImages.Length];
            ToolBoxImages = toolBoxImages;
            SystemViewImages = systemViewImages;
            WireingImages = wireingImages;
            TreeViewImages = treeViewImages;
        }

        /// <summary>
        /// Joins the secondary ids with commas and no spaces, so {20, 30} gives "20,30"; returns an
        /// empty string when there are none or the array is null.
        /// </summary>
        public string GetSecondaryClassIDsString()
        {
            string results = "";
            if (SecondaryClassIDs != null)
            {
                for (int i = 0; i < SecondaryClassIDs.Length; i++)
                {
                    if (results.Length > 0) results += ",";
                    results += SecondaryClassIDs[i];
                }
            }
            return results;
        }

        /// <summary>
        /// Uses the same format as the ids string, built from SecondaryClassNames.
        /// </summary>
        public string GetSecondaryClassNamesString()
        {
            string results = "";
            if (SecondaryClassNames != null)
            {
                for (int i = 0; i < SecondaryClassNames.Length; i++)
                {
                    if (results.Length > 0) results += ",";
                    results += SecondaryClassNames[i];
                }
            }
            return results;
        }
    }
}
