/*
 * Supplies the default node factory, which supports no conversions and creates each device by
 * loading the product's DLL and calling the named class's constructor with arguments built from
 * the product info.
 */
#region

using TELTANEX.VALRIBEX.TeltaNexApp;
using TELTANEX.VALRIBEX.Networking;
using System.Xml;
using System.Reflection;

#endregion

namespace TELTANEX.VALRIBEX.Storage
{
    public class BasicNodeFactory : AbstractNodeFactory
    {
        public BasicNodeFactory()
        {
        }

        public override System.Type[] GetConvertibleTypes(System.Type t)
        {
            return new System.Type[] { };
        }

        public override string[] GetConvertibleFileExtensionDescriptions(System.Type t)
        {
            return new string[] { };
        }

        public override bool CanConvert(System.Type from, System.Type to)
        {
            return false;
        }

        public override IVenueDevice Convert(IVenueDevice fromNode, System.Type toType)
        {
            return null;
        }

        public override void ConvertXml(string fromXml, IVenueDevice toNode)
        {
            // do nothing
        }

        public override IVenueDevice CreateProduct(ProductInfo pi, ushort addr, XmlTextReader r, IQMessaging messaging)
        {
            bool isProxied = false;
            Assembly a = AssemblyLoader.GetAssembly(pi.DllFileName); 
            // The device class needs a constructor that takes exactly these arguments in this
            // order, with the reader and then the ProductInfo appended when present; a passive
            // product read from Xml is built as (addr, false, messaging, r, pi). NonPublic lets a
            // non-public constructor match.
            object[] cArgs = new object[] { addr, isProxied, messaging };
            if (r != null)
            {
                cArgs = AddArgument(cArgs, r);
            }

            if (pi.IsPassive)
            {
                cArgs = AddArgument(cArgs, pi);
            }

            return (IVenueDevice)a.CreateInstance(pi.AssemblyClassName, false, BindingFlags.Instance | BindingFlags.CreateInstance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, cArgs, null, null);
        }

        /// <summary>
        /// Returns a new array one element longer that holds the old arguments followed by newArg;
        /// the input array is left unchanged.
        /// </summary>
        private object[] AddArgument(object[] args, object newArg)
        {
            object[] args2 = new object[args.Length + 1];
            args.CopyTo(args2, 0);
            args2[args.Length] = newArg;
            return args2;
        }
    }
}
