using System;
using System.Xml;
using TELTANEX.VALRIBEX.TeltaNexApp;
using System.IO;
using TELTANEX.VALRIBEX.TeltaNexEventLog;
using System.Xml.Linq;
using System.Linq;
using System.Collections.Generic;

namespace TELTANEX.VALRIBEX.Storage {
	/// <summary>
    /// Maintains a collection of IVenueInfos, where each IVenueInfo can be looked up via its GUID.
    /// </summary>
	/// <remarks>VenueInfo is a class the implements the hash table IVenueInfoStore.</remarks>
	public class VenueInfoStore : IVenueInfoStore, ISupportLinqXml {

		/// <summary>
		/// Holds one IVenueInfo per Guid.
		/// </summary>
		Dictionary<Guid, IVenueInfo> _venueData;

		/// <summary>
		/// VenueInfoStore Constructor
		/// </summary>		
		public VenueInfoStore() {
			_venueData = new Dictionary<Guid, IVenueInfo>();
		}

        /// <summary>
		/// Returns the number of items in the store.
        /// </summary>        
		public int Count {
			get {
				return _venueData.Count;
			}
		}

		/// <summary>
		/// Returns a boolean that reports whether the GUID exists in the hash table.
        /// </summary>		
		public bool ContainsInfo(Guid id) {
			return _venueData.ContainsKey(id);
		}

		/// <summary>
		///  Returns the IVenueInfo belonging to this guid or null if none exists.
        /// </summary>		
		public IVenueInfo GetVenueInfo(Guid id) {
			if (_venueData.ContainsKey(id))
				return _venueData[id];

			return null; 
		}

		/// <summary>
		/// Associates the IVenueInfo with the specified GUID.
        /// </summary>		
		public void AddVenueInfo(Guid id, IVenueInfo newData) {
			// An existing id keeps its first value, and newData is then ignored. The same applies
			// to duplicate ids read by FromXml.
			if (!_venueData.ContainsKey(id))
				_venueData.Add(id, newData);
		}

		/// <summary>
		/// Removes the IVenueInfo associated with the specified GUID.
		/// </summary>
		public void RemoveVenueInfo(Guid id) {
			if (_venueData.ContainsKey(id))
				_venueData.Remove(id);
		}

		/// <summary>
		/// Removes all IVenueInfos from the store.
		/// </summary>
		public void Clear() {
			_venueData.Clear();
		}

		public XElement ToXml()
		{
			XElement root = new XElement("VenueInfoStore");

			foreach (KeyValuePair<Guid, IVenueInfo> pair in _venueData)
			{
				XElement element = new XElement("VenueInfo");
				XAttribute id = new XAttribute("Id", pair.Key);
				element.Add(id);

				// The assembly-qualified type name and module path let FromXml rebuild the object.
				// The value must implement ISupportLinqXml, or the cast below throws
				// InvalidCastException.
				Type t = pair.Value.GetType();
				XAttribute nameAttribute = new XAttribute("AssemblyClassName", t.AssemblyQualifiedName);
				element.Add(nameAttribute);

				XAttribute moduleAttribute = new XAttribute("DllName", t.Module.FullyQualifiedName);
				element.Add(moduleAttribute);

				XElement wrapper = new XElement("DataWrapper");
				wrapper.Add(((ISupportLinqXml)pair.Value).ToXml());

				element.Add(wrapper);
				root.Add(element);
			}

			return root;
		}

		public void FromXml(XElement dataElement)
		{
			// Accepts either the store element itself or a parent that contains it.
			if (dataElement.Name != "VenueInfoStore")
				dataElement = dataElement.Element("VenueInfoStore");

			foreach (XElement element in dataElement.Elements("VenueInfo"))
			{
				XAttribute classAttribute = element.Attribute("AssemblyClassName");
				XAttribute moduleAttribute = element.Attribute("DllName");
				XAttribute idAttribute = element.Attribute("Id");
				// The Id attribute must be present and hold a valid Guid, or this throws.
				Guid id = new Guid(idAttribute.Value);

				IVenueInfo obj = CreateObjectFromAssembly(classAttribute.Value, moduleAttribute.Value, id);
				// Entries whose type cannot be created are skipped.
				if (obj != null)
				{
					XElement wrapper = element.Element("DataWrapper");
					if (wrapper == null)
						throw new XmlException("Missing DataWrapper");
					((ISupportLinqXml)obj).FromXml(wrapper.Elements().FirstOrDefault());
					this.AddVenueInfo(id, obj);
				}
			}
		}

		/// <summary>
		/// Creates an IVenueInfo of the named type from the assembly of that name in the install directory.
		/// </summary>
		/// <param name="assemblyName"></param>
		/// <param name="moduleName"></param>
		/// <param name="id"></param>
		private IVenueInfo CreateObjectFromAssembly(string assemblyName, string moduleName, Guid id)
		{
			try
			{
                IVenueInfo newObject = null;
				// Only the file name of the stored module path is used. The assembly is always
				// loaded from the install directory.
				string shortname = Path.GetFileName(moduleName);
				string pathName = Path.Combine(RegistryAccess.GetInstallDirectory(), shortname);

				System.Reflection.Assembly assembly = AssemblyLoader.GetAssembly(pathName);
				if (assembly == null)
				{
					RenriRa.Log(0, logType.Transient, logCategory.Storage, logPriority.Normal, DateTime.Now,
					"VenueInfoStore.xml", "Could not locate assembly file." 
					+ Environment.NewLine + "Use the Venue File Expansion utility to examine VenueInfoStore.xml"
					+ Environment.NewLine + "assemblyName: " + assemblyName
					+ Environment.NewLine + "moduleName: " + moduleName
					+ Environment.NewLine + "pathname attempted: " + pathName
					);
					return null;
				}

				IEnumerable<Type> types = assembly.GetTypes().Where((Type type)=>
					{return type.AssemblyQualifiedName == assemblyName;});

				// Types match on the full assembly-qualified name, so a change in version or
				// culture finds no type and yields null.
				if (types != null && types.Count() == 1)
				{
                    Type t = types.FirstOrDefault();

                    // The type needs a constructor that takes the Guid. Non-public constructors
                    // are allowed.
                    object[] args = { id };
					newObject = (IVenueInfo)assembly.CreateInstance(
					    t.FullName,
					    true, 
					    System.Reflection.BindingFlags.DeclaredOnly | 
					    System.Reflection.BindingFlags.Instance | 
					    System.Reflection.BindingFlags.Public | 
					    System.Reflection.BindingFlags.NonPublic | 
					    System.Reflection.BindingFlags.CreateInstance, 
					    null, 
					    args,
					    null,
					    null);
				}
				return newObject;
			}
			catch (Exception e)
			{
				// Any failure is logged and returns null, so FromXml skips that entry.
				RenriRa.Log(0, logType.Transient, logCategory.Storage, logPriority.Normal, DateTime.Now,
				"CreateObjectFromAssembly", e.ToString());
				return null;
			}
		}

        /// <summary>
        /// Writes the same element that ToXml() builds.
        /// </summary>
        public void ToXml(XmlTextWriter w)
        {
            XElement element = this.ToXml();
            element.WriteTo(w);
        }
	}
}
