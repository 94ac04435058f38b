using System;
using TELTANEX.VALRIBEX.TeltaNexApp;

namespace TELTANEX.VALRIBEX.Storage.Interfaces
{
    /// <summary>
    /// Creates venue devices
    /// </summary>
    public interface IDeviceFactory
    {
        /// <summary>
        /// The device is built from a product name plus its node address and parent name.
        /// </summary>
        IVenueDevice MakeDevice(string productName, ushort address, string parentName);
    }

    /// <summary>
    /// Creates form proxies for panels
    /// </summary>
    public interface IPanelFactory
    {
        FormProxy MakeFormProxy(FormId formId);
        /// <summary>
        /// Same as the overload above, but the caller also fixes the form type.
        /// </summary>
        FormProxy MakeFormProxy(FormId formId, FormTypes formType);
    }

    /// <summary>
    /// Receives the products, controls and forms that are loaded
    /// </summary>
    public interface IProductHost
    {
        /// <summary>
        /// The only Add method that returns bool, so the host can report that it did not accept the
        /// control.
        /// </summary>
        bool AddControl(ControlAttributeInfo controlInfo);
        void AddDeviceSetForm(string dll, Type t, Type[] nodeTypes);
        void AddProduct(ProductInfo product);
        void LoadingProductsCompleted();
    }
}
