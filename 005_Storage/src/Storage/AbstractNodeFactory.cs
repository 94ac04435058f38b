/*
 * Defines the factory contract for creating venue devices and converting them between types, and
 * picks the factory to use for a given assembly.
 */
#region

using System.Xml;
using System.Reflection;
using TELTANEX.VALRIBEX.TeltaNexApp;
using TELTANEX.VALRIBEX.Networking;

#endregion

namespace TELTANEX.VALRIBEX.Storage
{
    public abstract class AbstractNodeFactory
    {
        public abstract IVenueDevice CreateProduct(ProductInfo pi, ushort addr, XmlTextReader r, IQMessaging messaging);

        public abstract System.Type[] GetConvertibleTypes(System.Type t);

        public abstract string[] GetConvertibleFileExtensionDescriptions(System.Type t);

        public abstract bool CanConvert(System.Type from, System.Type to);

        public abstract IVenueDevice Convert(IVenueDevice fromNode, System.Type toType);

        public abstract void ConvertXml(string fromXml, IVenueDevice toNode);

        /// <summary>
        /// Returns an instance of the first AbstractNodeFactory subclass in the assembly's GetTypes
        /// order, created through its public parameterless constructor; a null assembly, or one
        /// without such a subclass, gets a BasicNodeFactory.
        /// </summary>
        public static AbstractNodeFactory GetNodeFactoryForAssembly(Assembly assembly)
        {
            if (assembly != null)
            {
                System.Type[] types = assembly.GetTypes();
                foreach (System.Type type in types)
                {
                    if (type.IsSubclassOf(typeof(AbstractNodeFactory)))
                    {
                        return (AbstractNodeFactory)assembly.CreateInstance(type.FullName);
                    }
                }
            }
            return new BasicNodeFactory();
        }
    }
}
