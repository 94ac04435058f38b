/*
 * Turns a product name and a HiQnet address into a venue device by way of NodeCollectionManager.
 * The product collection sits in a static field, so one factory must first be built with that
 * collection before any parameterless one can be. An unknown name throws at once, while a failure
 * during creation is logged and shown to the user, and the caller gets null instead of an
 * exception.
 */
using System;
using System.Xml.Linq;
using System.Collections.Generic;
using System.Diagnostics;

using TELTANEX.VALRIBEX.Storage.Interfaces;
using TELTANEX.VALRIBEX.Storage.Exceptions;

using TELTANEX.VALRIBEX.TeltaNexApp;
using TELTANEX.VALRIBEX.Utils;
using System.Linq;
using TELTANEX.VALRIBEX.TeltaNexEventLog;
using TELTANEX.VALRIBEX.Storage.AVB;

namespace TELTANEX.VALRIBEX.Storage
{
    /// <summary>
    /// Factory to create products.
    /// </summary>
    public class DeviceFactory : IDeviceFactory
    {
        /// <summary>
        /// It is static, so every factory shares the collection from the last call to the
        /// parameterized constructor.
        /// </summary>
        private static ProductInfoCollection _products;

        public DeviceFactory(ProductInfoCollection p)
        {
            _products = p;
        }

        /// <summary>
        /// Throws unless some earlier factory set the shared collection; calling this first leaves
        /// no usable factory.
        /// </summary>
        public DeviceFactory()
        {
            if (_products == null)
            {
                throw new System.InvalidOperationException("You must create a device factory with a products collection before you can call this constructor.");
            }
        }

        /// <summary>
        /// Factory to create products.
        /// </summary>
        /// <param name="productName">Product name.</param>
        /// <param name="address">Address.</param>
        /// <returns>An instance of a product for the product name class.</returns>
        public IVenueDevice MakeDevice(string productName, UInt16 address, string parentName)
        {
            IVenueDevice device = null;

            // The exception records the address and the requested name as ClassName, with an empty
            // NodeName because no node exists yet.
            if (!_products.Contains(productName))
            {
                throw new StorageNodeException("No Product Information found.") 
                { 
                    NodeName = string.Empty, 
                    NodeAddress = address, 
                    ClassName = productName 
                };
            }

            try
            {
                device = NodeCollectionManager.CreateProduct("", productName, address, false, null, false, parentName);
            }
            catch (Exception ex)
            {
                // Drops any entry under this address from the flat node map, so a failed creation
                // leaves nothing behind under that key.
                NodeCollectionManager nm = NodeCollectionManager.Instance;
                if (nm != null)
                {
                    nm.FlatNodes.Remove(new HiQnetDeviceKey(address));
                }
                string what = "Could not create product " + productName + ".";
                string detail = TeltaNexStrings.MissingDllWarning + ex.Message;
			    // The log call itself shows nothing; the message box below is the only thing the
			    // user sees.
			    RenriRa.MsgBoxOut = false; // No Dialog or NotifyIcon.
			    RenriRa.Log
                    (
                        address,
                        TeltaNexEventLog.logType.Error,
                        TeltaNexEventLog.logCategory.Device,
                        TeltaNexEventLog.logPriority.Normal,
                        DateTime.Now,
                        what,
                        detail
                    );
                System.Windows.Forms.MessageBox.Show(detail, what);
            }

            // Null here means creation failed after the product name check passed.
            return device;
        }

    }
}
