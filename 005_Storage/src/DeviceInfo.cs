/*
 * Holds a read-only description of a device type, loaded from XML and written back to XML.
 * LoadDeviceInfo turns a group name and product name into a ".deviceinfo" file name under the
 * install directory's "devices" folder and hands it to ReadDeviceInfo. ReadDeviceInfo parses the
 * file through LoadFromXml, which calls FromXml, which calls CollectDeviceImages. Each failure on
 * this load path is logged through RenriRa.Log and yields an instance holding its constructor
 * defaults instead of throwing. ToXml is the reverse of FromXml: it emits an element only for
 * values that differ from those defaults.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Linq;
using TELTANEX.VALRIBEX.TeltaNexApp;
using TELTANEX.VALRIBEX.TeltaNexEventLog;
using TELTANEX.VALRIBEX.Storage.AVB;
using TELTANEX.VALRIBEX.Utils;
using System.Reflection;


namespace TELTANEX.VALRIBEX.Storage
{
	public class DeviceInfo : ISupportLinqXml
	{
		/// <summary>
		/// Each value set here is the one FromXml keeps when its element is absent.
		/// SupportsGrouping and AllowsNameChange start true and are cleared only by the presence of
		/// noGrouping or denyNameChange. ChildDevices must be allocated here because FromXml
		/// appends to it rather than replacing it. IsTourManagerDevice is not set here and keeps
		/// the bool default of false.
		/// </summary>
		public DeviceInfo()
		{
			Brand = string.Empty;
			Family = string.Empty;
			Model = string.Empty;
			Category = DeviceCategory.Unknown;
			NumberOfChannels = 0;
			ContainerType = DeviceContainerType.None;
			CustomType = CustomDeviceType.None;
			DefaultPanelName = string.Empty;
			// Rack units default to 1, and ToXml writes any value above 0, so even a default
			// instance serializes rackWidthUnits and rackHeightUnits as 1.
			RackHeightUnits = 1;
			RackWidthUnits = 1;
			IsUsb = false;

			HasAvb = false;
			AvbTalkerBlockVersion = 0;
			AvbListenerBlockVersion = 0;
			HasAvbPool = false;

			SupportsGrouping = true;
			ImplementsVenueData = false;
			VenueDataAwareVersion = string.Empty;
			ImplementsVenueDataV3 = false;	   // v3 venue support
			VenueDataV3AwareVersion = string.Empty;
			HasScheduler = false;
			HasMediaPlayer = false;
			AllowsNameChange = true;

			ToolboxImage = string.Empty;
			SystemViewImage = string.Empty;
			TreeviewImage = string.Empty;

			ChildDevices = new List<string>();
		}


		#region DeviceInfo class read-only properties

        /// <summary>
        /// The brand name for this device.
        /// </summary>
		public string Brand { get; private set; }

        /// <summary>
        /// The group name for this device family.
        /// </summary>
		public string Family { get; private set; }

        /// <summary>
        /// The name of this device.
        /// </summary>
		public string Model { get; private set; }

        /// <summary>
        /// The category of this device.
        /// </summary>
		public DeviceCategory Category { get; private set; }

        /// <summary>
        /// The number of slots or channels for this device.
        /// </summary>
        public int NumberOfChannels { get; private set; }

        /// <summary>
        /// This device's container type, in terms of rackability.
        /// </summary>
		public DeviceContainerType ContainerType { get; set; }

        /// <summary>
        /// This device's rackable width units.
        /// </summary>
		public double RackWidthUnits { get; private set; }

        /// <summary>
        /// This device's rackable height units.
        /// </summary>
		public double RackHeightUnits { get; private set; }

		/// <summary>
		/// Set from the customType element. IsPassive and IsComposite are both derived from it.
		/// </summary>
		public CustomDeviceType CustomType { get; private set; }

        /// <summary>
        /// The type name of the default panel for this device.
        /// </summary>
		public string DefaultPanelName { get; private set; }

        /// <summary>
        /// The child devices that this device can host.
        /// </summary>
		public List<string> ChildDevices { get; private set; }

        /// <summary>
        /// Whether the user can rename this device.
        /// </summary>
		public bool AllowsNameChange { get; private set; }

        /// <summary>
        /// Whether this device supports AVB.
        /// </summary>
		public bool HasAvb { get; private set; }

		/// <summary>
		/// Read from the talkerBlockVersion attribute of hasAvb. A value of 0 means the attribute
		/// was absent or could not be converted, and ToXml then omits it.
		/// </summary>
		public ushort AvbTalkerBlockVersion { get; private set; }

		public ushort AvbListenerBlockVersion { get; private set; }

		public bool HasAvbPool { get; private set; }

		/// <summary>
		/// Starts true and is switched off only by a noGrouping element.
		/// </summary>
		public bool SupportsGrouping { get; private set; }

        /// <summary>
        /// Whether this device's source file supports ImplementsVenueData.
        /// </summary>
		public bool ImplementsVenueData { get; private set; }

        /// <summary>
        /// The minimum version of venue designer that ImplementsVenueData this device.
        /// </summary>
        public string VenueDataAwareVersion { get; set; }

        /// <summary>
        /// Whether this device's source file supports ImplementsVenueDataV3.
        /// </summary>
		public bool ImplementsVenueDataV3 { get; private set; }

        /// <summary>
        /// The minimum version of venue designer that ImplementsVenueDataV3 this device.
        /// </summary>
		public string VenueDataV3AwareVersion { get; set; }

		/// <summary>
		/// These four flags become true only when an element of that name is present; the element's
		/// content is ignored.
		/// </summary>
		public bool HasScheduler { get; private set; }
		public bool HasMediaPlayer { get; private set; }
		public bool IsUsb { get; private set; }
		public bool IsTourManagerDevice { get; private set; }

		/// <summary>
		/// True only when CustomType is Non_hiqnet. IsComposite below works the same way with
		/// Composite.
		/// </summary>
		public bool IsPassive
		{
			get { return CustomType == CustomDeviceType.Non_hiqnet; }
		}

		public bool IsComposite
		{
			get { return CustomType == CustomDeviceType.Composite; }
		}

        /// <summary>
        /// Filename of composite device's toolbox image.
        /// </summary>
		public string ToolboxImage { get; private set; }

        /// <summary>
        /// Filename of composite device's system view image.
        /// </summary>
		public string SystemViewImage { get; private set; }

        /// <summary>
        /// Filename of composite device's treeview image.
        /// </summary>
		public string TreeviewImage { get; private set; }

		public SpeakerArrayRule ArrayRule { get; private set; }

		#endregion


		#region Load/Save DeviceInfo files

		/// <summary>
		/// Never throws for a missing or bad file and never returns null. When either name is null
		/// or empty, or any step fails, it returns a default-valued instance. For example, group
		/// "Amps" and product "X1" give "Amps.X1.deviceinfo".
		/// </summary>
		public static DeviceInfo LoadDeviceInfo( string groupName,
                                                 string productName)
		{
		    DeviceInfo deviceInfo = new DeviceInfo();

			bool isGroupNameValid = !string.IsNullOrEmpty(groupName);
			bool isProductNameValid = !string.IsNullOrEmpty(productName);

			if (!isGroupNameValid || !isProductNameValid)
			{
                return deviceInfo;
			}

			string filename = groupName + "." + productName + ".deviceinfo";

			try
			{
				// Replace(char, char) replaces every occurrence of the found character, so each
				// pass removes one distinct illegal character. The loop relies on '_' not being in
				// ILLEGAL_FILE_CHARS; otherwise it could not end.
				int index = filename.IndexOfAny(TELTANEX.VALRIBEX.Utils.TeltaNexStrings.ILLEGAL_FILE_CHARS);
				while (index >= 0)
				{
					filename = filename.Replace(filename[index], '_');
					index = filename.IndexOfAny(TELTANEX.VALRIBEX.Utils.TeltaNexStrings.ILLEGAL_FILE_CHARS);
				}
			}
			catch (Exception ex)
			{
				RenriRa.Log(0, logType.Warning, logCategory.Default, logPriority.High, DateTime.Now,
					"Missing File", "Bad DeviceInfo filename: " + filename + "\r\n" + ex.ToString());
                return deviceInfo;
			}


			try
			{
				// The folder comes from RegistryAccess.GetInstallDirectory. Any exception from the
				// lookup or from Path.Combine is caught below and logged like a missing file.
				filename = Path.Combine(Path.Combine(RegistryAccess.GetInstallDirectory(), "devices"), filename);
				if (!File.Exists(filename))
				{
					RenriRa.Log(0, logType.Warning, logCategory.Default, logPriority.High, DateTime.Now,
						"Missing File", "Missing DeviceInfo file: " + filename);
                    return deviceInfo;
				}
			}
			catch (Exception ex)
			{
				RenriRa.Log(0, logType.Warning, logCategory.Default, logPriority.High, DateTime.Now,
					"Missing File", "Missing DeviceInfo file: " + filename + "\r\n" + ex.ToString());
                return deviceInfo;
			}

		    // This returns a fresh instance from ReadDeviceInfo; the default instance created
		    // above is used only on the early-return paths.
		    return ReadDeviceInfo(filename);
		}

        /// <summary>
        /// Always returns a new instance. If the XML is malformed, XElement.Load throws before
        /// FromXml runs, so the logged result keeps its constructor defaults. An exception raised
        /// inside FromXml instead leaves the fields assigned before it.
        /// </summary>
        internal static DeviceInfo ReadDeviceInfo(string filename)
        {
            DeviceInfo deviceInfo = new DeviceInfo();
            try
            {
                using (XmlTextReader reader = new XmlTextReader(filename))
                {
                    reader.WhitespaceHandling = WhitespaceHandling.None;
                    deviceInfo.LoadFromXml( reader );
                    reader.Close();
                    return deviceInfo;
                }
            }
            catch (Exception ex)
            {
                RenriRa.Log(0, logType.Warning, logCategory.Default, logPriority.High, DateTime.Now,
                    "Bad File", "Bad DeviceInfo file: " + filename + "\r\n" + ex.ToString());
                return deviceInfo;
            }
        }

		/// <summary>
		/// Unlike the static overload, this fills the current instance and reports success as a
		/// bool. Values from an earlier load stay unless the new XML overwrites them. ChildDevices
		/// is appended to, so reading the same text twice lists each child model twice.
		/// </summary>
		public bool ReadDeviceInfo(StringReader sr)
		{
            try
                {
                using (XmlTextReader reader = new XmlTextReader(sr))
                    {
                    reader.WhitespaceHandling = WhitespaceHandling.None;
                    LoadFromXml( reader );
                    reader.Close();
                    return true;
                    }
                }
                catch (Exception ex)
                {
                RenriRa.Log(0, logType.Warning, logCategory.Default, logPriority.High, DateTime.Now,
                    "ReadDeviceInfo", "Bad StringReader\r\n" + ex.ToString());
                return false;
                }
		}

        /// <summary>
        /// Setting XmlResolver to null stops the reader from resolving external DTDs or entities.
        /// The culture push and pop bracket parsing so that Convert-based numeric conversions in
        /// FromXml run under the serialization culture. The pop is in finally, so the previous
        /// culture is restored even when Load or FromXml throws.
        /// </summary>
        private void LoadFromXml(XmlTextReader reader)
        {
        reader.XmlResolver = null;
        TeltaNexCulture.PushSerializationVenueCulture();
        try
          {
          XElement deviceInfo = XElement.Load(reader);
          FromXml( deviceInfo );
          }
        finally
          {
          TeltaNexCulture.PopVenueCulture();
          }
        }

        /// <summary>
        /// Leaves the instance untouched unless the root's local name is exactly "deviceInfo".
        /// Every child element is optional, and a missing one keeps the current value. Element
        /// names are looked up without a namespace.
        /// </summary>
        public void FromXml(XElement deviceInfo)
        {
        if (deviceInfo.Name.LocalName != "deviceInfo")
            return;

        XElement element = deviceInfo.Element("brand");
        if (element != null)
          Brand = element.Value;

        element = deviceInfo.Element("family");
        if (element != null)
          Family = element.Value;

        element = deviceInfo.Element("model");
        if (element != null)
          Model = element.Value;

        element = deviceInfo.Element("category");
        if (element != null)
          {
          try
            {
            // Parsing ignores case. A name that doesn't match a member, or an empty value, makes
            // Enum.Parse throw, and Category falls back to Unknown. Enum.Parse also accepts a
            // numeric string even when no member has that value.
            Category = (DeviceCategory)Enum.Parse(typeof(DeviceCategory), element.Value, true);
            }
          catch (Exception)
            {
            Category = DeviceCategory.Unknown;
            }
          }

        element = deviceInfo.Element("numberOfChannels");
        if (element != null)
          NumberOfChannels = Safe.ToInt(element.Value);

        element = deviceInfo.Element("containerType");
        if (element != null)
          {
          try
            {
            ContainerType = (DeviceContainerType)Enum.Parse(typeof(DeviceContainerType), element.Value, true);
            }
          catch (Exception)
            {
            ContainerType = DeviceContainerType.None;
            }
          }

        element = deviceInfo.Element("rackWidthUnits");
        if (element != null)
          RackWidthUnits = Safe.ToDouble(element.Value);

        element = deviceInfo.Element("rackHeightUnits");
        if (element != null)
          RackHeightUnits = Safe.ToDouble(element.Value);

        // Only presence matters: even <denyNameChange>false</denyNameChange> disables renaming.
        element = deviceInfo.Element("denyNameChange");
        if (element != null)
          AllowsNameChange = false;

        // AVB stuff
        element = deviceInfo.Element( "hasAvb" );
        if (element != null)
          {
          // The presence of hasAvb alone sets HasAvb. The version attributes are converted with
          // Convert.ToUInt16: "2" becomes 2, while "abc" (format) or "70000" (overflow) throws,
          // the empty catch swallows it, and the version stays 0.
          HasAvb = true;
          XAttribute attr = element.Attribute( "talkerBlockVersion" );
          if (attr != null)
            {
            try
                {
                AvbTalkerBlockVersion = Convert.ToUInt16( attr.Value );
                }
            catch (Exception)
                {
                }
            }
            attr = element.Attribute( "listenerBlockVersion" );
          if (attr != null)
            {
            try
                {
                AvbListenerBlockVersion = Convert.ToUInt16( attr.Value );
                }
            catch (Exception)
                {
                }
            }
          }

        // Presence-only flag, independent of hasAvb.
        element = deviceInfo.Element("hasAvbPool");
        if (element != null)
          HasAvbPool = true;

        element = deviceInfo.Element("noGrouping");
        if (element != null)
          SupportsGrouping = false;

        element = deviceInfo.Element( "hasScheduler" );
        if (element != null)
          HasScheduler = true;

        element = deviceInfo.Element( "hasMediaPlayer" );
        if (element != null)
          HasMediaPlayer = true;

        element = deviceInfo.Element( "isUsb" );
        if (element != null)
          IsUsb = true;

        // The element's text, possibly empty, becomes VenueDataAwareVersion.
        element = deviceInfo.Element("implementsVenueData");
        if (element != null)
          {
          ImplementsVenueData = true;
          VenueDataAwareVersion = element.Value;

          // check for venue v3
          element = deviceInfo.Element("implementsVenueDataV3");
          if (element != null)
            {
            ImplementsVenueDataV3 = true;
            VenueDataV3AwareVersion = element.Value;
            }
          }

        element = deviceInfo.Element("customType");
        if (element != null)
          {
          try
            {
            CustomType = (CustomDeviceType)Enum.Parse(typeof(CustomDeviceType),
                element.Value, true);
            }
          catch (Exception)
            {
            // An unmatched customType resets to None, which makes IsPassive and IsComposite both
            // false.
            CustomType = CustomDeviceType.None;
            }
          }

        element = deviceInfo.Element("defaultPanel");
        if (element != null)
          DefaultPanelName = element.Value;

        // child devices
        element = deviceInfo.Element("devices");
        if (element != null)
          {
          // Only direct "model" children of "devices" are taken, in document order; other child
          // elements are ignored.
          foreach (XElement deviceElem in element.Elements("model"))
            ChildDevices.Add(deviceElem.Value);
          }

        // tour manager
        element = deviceInfo.Element("tourmanager");
        if (element != null)
          IsTourManagerDevice = true;

        // Image paths are resolved only when a deviceImages element exists; otherwise the three
        // image properties keep their empty defaults.
        XElement deviceImages = deviceInfo.Element("deviceImages");
        if (deviceImages != null)
          CollectDeviceImages(deviceImages);
        }


        /// <summary>
        /// Each recognised tag's text is joined to Application.StartupPath plus "devices". For
        /// example, a toolboxImage of "amp.png" becomes "&lt;startup&gt;\devices\amp.png".
        /// Path.Combine returns the value unchanged if it is already rooted. This base is the
        /// startup path, not the registry install directory used by LoadDeviceInfo.
        /// </summary>
        private void CollectDeviceImages(XElement deviceImages)
        {
        string startupPath = Application.StartupPath;
        string[] imageTags = { "systemViewImage", "toolboxImage", "treeviewImage" };
        foreach (string imageTag in imageTags)
          {
          XElement element = deviceImages.Element(imageTag);
          if (element != null)
            {
            string filename = Path.Combine(Path.Combine(startupPath, "devices"), element.Value);
            if (imageTag == "toolboxImage")
              {
              ToolboxImage = filename;
              }
            else if (imageTag == "systemViewImage")
              {
              SystemViewImage = filename;
              }
            else if (imageTag == "treeviewImage")
              {
              TreeviewImage = filename;
              }
            }
          }
        }


        /// <summary>
        /// Serialize the object.
        /// </summary>
        public void ToXml(XmlTextWriter w)
        {
        // Builds the tree with the parameterless ToXml and streams it into the caller's writer.
        // The writer is not closed here.
        XElement deviceInfo = ToXml();
        deviceInfo.WriteTo(w);
        }

        /// <summary>
        /// Each check below skips the value that FromXml would produce anyway when the element is
        /// absent, so reloading the output with FromXml gives the same properties. The version
        /// attribute is written but FromXml does not read it.
        /// </summary>
        [SuppressMessage("Reliability", "CA2000:Dispose objects before losing scope")]
        public XElement ToXml()
        {
        XElement deviceInfo = new XElement("deviceInfo", new XAttribute("version", "1.0"));

        if (!string.IsNullOrEmpty(Brand))
          deviceInfo.Add(new XElement("brand", Brand));

        if (!string.IsNullOrEmpty(Family))
          deviceInfo.Add(new XElement("family", Family));

        if (!string.IsNullOrEmpty(Model))
          deviceInfo.Add(new XElement("model", Model));

        // Unknown is omitted because loading a file without a category element already yields
        // Unknown.
        if (Category != DeviceCategory.Unknown)
          deviceInfo.Add(new XElement("category", Category.ToString()));

        // A channel count of 0 or less is omitted; reloading then keeps 0 from the constructor.
        if (NumberOfChannels > 0)
          deviceInfo.Add(new XElement("numberOfChannels", NumberOfChannels.ToString()));

        if (ContainerType != DeviceContainerType.None)
          deviceInfo.Add(new XElement("containerType", ContainerType.ToString()));

        // double.ToString() uses the current thread culture, and ToXml does not push the
        // serialization culture. A caller that needs the output to parse back under LoadFromXml's
        // culture should have a matching culture active.
        if (RackWidthUnits > 0)
          deviceInfo.Add(new XElement("rackWidthUnits", RackWidthUnits.ToString()));

        if (RackHeightUnits > 0)
          deviceInfo.Add(new XElement("rackHeightUnits", RackHeightUnits.ToString()));

        // Written as an empty element because FromXml checks only for its presence.
        if (!AllowsNameChange)
          deviceInfo.Add(new XElement("denyNameChange"));

        // AVB stuff
        if (HasAvb)
          {
          XElement avbElement = new XElement("hasAvb");
          // Zero versions are left out, matching the load side, where 0 means absent.
          if (AvbTalkerBlockVersion != 0)
            avbElement.Add(new XAttribute("talkerBlockVersion", AvbTalkerBlockVersion.ToString()));
          if (AvbListenerBlockVersion != 0)
            avbElement.Add(new XAttribute("listenerBlockVersion", AvbListenerBlockVersion.ToString()));
          deviceInfo.Add(avbElement);
          }

        if (HasAvbPool)
          {
          deviceInfo.Add(new XElement("hasAvbPool"));
          }

        if (!SupportsGrouping)
          deviceInfo.Add(new XElement("noGrouping"));

        if (HasScheduler)
          deviceInfo.Add(new XElement("hasScheduler"));

        if ( HasMediaPlayer )
          deviceInfo.Add(new XElement("hasMediaPlayer"));

        if (IsUsb)
          deviceInfo.Add(new XElement("isUsb"));

        // The stored version text becomes the element content, which FromXml reads back as
        // VenueDataAwareVersion.
        if (ImplementsVenueData)
          deviceInfo.Add(new XElement("implementsVenueData", VenueDataAwareVersion));

        // FromXml honours this element only when implementsVenueData is also present.
        if (ImplementsVenueDataV3)
          deviceInfo.Add(new XElement("implementsVenueDataV3", VenueDataV3AwareVersion));

        if (IsTourManagerDevice)
          deviceInfo.Add(new XElement("tourmanager"));

        if (CustomType != CustomDeviceType.None)
          deviceInfo.Add(new XElement("customType", CustomType.ToString()));

        if (!string.IsNullOrEmpty(DefaultPanelName))
          deviceInfo.Add(new XElement("defaultPanel", DefaultPanelName));

        // child devices
        if (ChildDevices.Count > 0)
          {
          XElement devicesElement = new XElement("devices");
          // Child models are written in list order, one "model" element each, which is the shape
          // FromXml reads back.
          ChildDevices.ForEach(delegate(string deviceModel) {
            devicesElement.Add(new XElement("model", deviceModel));
            });
          deviceInfo.Add(devicesElement);
          }

        // The deviceImages element is created only when at least one image is set, so a device
        // without images gets no empty container.
        if (!string.IsNullOrEmpty(SystemViewImage) ||
            !string.IsNullOrEmpty(ToolboxImage) || !string.IsNullOrEmpty(TreeviewImage))
          {
          XElement deviceImages = new XElement("deviceImages");
          deviceInfo.Add(deviceImages);

          if (!string.IsNullOrEmpty(SystemViewImage))
            {
            // Path.GetFileName drops the directory that CollectDeviceImages added. On reload the
            // name is joined to the startup "devices" folder again, so a saved file does not
            // depend on where the program is installed.
            deviceImages.Add(new XElement("systemViewImage", Path.GetFileName(SystemViewImage)));
            }

          if (!string.IsNullOrEmpty(ToolboxImage))
            {
            deviceImages.Add(new XElement("toolboxImage", Path.GetFileName(ToolboxImage)));
            }

          if (!string.IsNullOrEmpty(TreeviewImage))
            {
            deviceImages.Add(new XElement("treeviewImage", Path.GetFileName(TreeviewImage)));
            }
          }

        return deviceInfo;
        }
		#endregion
	}//eoc


}//eons
