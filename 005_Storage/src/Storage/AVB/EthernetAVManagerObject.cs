/*
 * Looks up a node's PTP manager object, meaning an object with class id 234 in one of the node's
 * virtual devices, and wraps it with the node's address and name. The constructor is private, so
 * instances come only from Create. Create returns null when the node is null, has no EthernetAVB
 * part, or has no matching object.
 */
using System;

using TELTANEX.VALRIBEX.Networking;

namespace TELTANEX.VALRIBEX.Storage.AVB
{
    public class EthernetAVManagerObject
    {
        #region Factories
        public static EthernetAVManagerObject Create(Node node)
        {
            EthernetAVManagerObject result = null;

            // EthernetAVB only gates the search; its value is not used otherwise.
            if (node != null && node.EthernetAVB != null)
            {
                Object mgr_1722;

                // The out parameter carries the result; MakeMgrObjs's own return value is not read
                // here.
                MakeMgrObjs(node, out mgr_1722);

                if (mgr_1722 != null)
                {
                    // The wrapper's ID is the node's address.
                    result = new EthernetAVManagerObject(node.Address, node.Name, mgr_1722);
                }
            }

            return result;
        }
        #endregion

        #region Private functions
        private static EthernetAVManagerObject MakeMgrObjs(Node node, out Object ptpManagerObject)
        {
            EthernetAVManagerObject result = null;

            ptpManagerObject = null;

            // The break exits only the inner loop, so the scan goes on over later virtual devices,
            // and a match in a later device overwrites an earlier one.
            foreach (VirtualDevice vd in node.VirtualDevices)
            {
                // Get the PTP Mgr object
                foreach (Object o in vd.Objects.FindObjectByClassId(234))
                {
                    ptpManagerObject = o;
                    break;
                }
            }

            return result;
        }
        #endregion

        #region Constructor
        private EthernetAVManagerObject(ushort id, string name, Object ptpManager)
        {
            ID = id;
            Name = name;
            PTPManager = ptpManager;
        }
        #endregion

        #region Accessors
        public ushort ID { get; private set; }
        public string Name { get; private set; }
        public Object PTPManager
        {
            get
            {
                return _pTPManager;
            }
            private set { _pTPManager = value; }
        }
        private Object _pTPManager;
        #endregion
    }
}
