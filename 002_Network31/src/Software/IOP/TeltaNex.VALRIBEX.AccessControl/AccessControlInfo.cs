/*
 * Holds a venue's access-control state and answers permission questions from it. That state is the
 * admin venue password hash, the user list, the current user, the enable flag and the auto-logout
 * settings. Login hashes the given password and compares it with each listed user's hash, then
 * falls back to the admin name against venuePasswordHash0, setting currentUser and
 * LoginSuccessful. The node-id overloads of the read, write, disable, doable and admin checks read
 * accessControlEnabled and currentUser, so their answers follow the last successful login. The
 * state persists either as a binary file or as a base64 XML element with an HMAC-SHA1 appended,
 * which FromXml re-checks through AccessControlInfoBinder.
 */
namespace TELTANEX.VALRIBEX.AccessControl
{
	using System;
	using System.IO;
	using System.Xml;
	using System.Text;
	using System.Runtime.Serialization;
	using System.Runtime.Serialization.Formatters.Binary;
	using System.Security.Cryptography;
	using System.Collections;


	/// <summary>
	/// Marked serializable so BinaryFormatter writes the whole object, including the user list and
	/// the private auto-logout fields, in both SaveToFile and ToXml.
	/// </summary>
	[Serializable]
	public class AccessControlInfo
	{
		/// <summary>
		/// Each name's position in this array is its index in GetGuiFunctionIndex, so inserting or
		/// reordering entries shifts the index of every later name.
		/// </summary>
		public static string[] GuiFunctionNames = new string[] {"Open Venue File",
																"Close Venue File",
																"Save Venue File", 
																"Print Venue",
																"Change Network Active State",
																"Exit " + TELTANEX.VALRIBEX.Utils.TeltaNexStrings.APP_NAME,
																"Set Startup Control Panel",
																"Export Custom Panel",
																"Access " + TELTANEX.VALRIBEX.Utils.TeltaNexStrings.NETWORK_SETTINGS_DEVICES,
																"Access Venue Recalls",
																"Modify Personal Preferences Options",
																"Modify Network Settings Options",
																"Modify Event Logging Options",
																"_Access Grouping Wizard",
																"Add/Remove Devices to/from Venue",
																"Access " + TELTANEX.VALRIBEX.Utils.TeltaNexStrings.APP_NAME,
																"Room Panel Access",
																"Rack Panel Access",
																"Array Panel Access",
																"AVB Panels Access",
																"Device Access",
																"Close Venue View",
																"Add/Remove Users"
		};
		/// <summary>
		/// Name-to-index map, left null until the first lookup builds it.
		/// </summary>
		private static Hashtable GuiFunctionIndexes = null;

		/// <summary>
		/// Builds the map from GuiFunctionNames on first use. Duplicate names would make
		/// Hashtable.Add throw ArgumentException. An unknown name makes the indexer return null,
		/// and unboxing that null to int throws.
		/// </summary>
		private static int GetGuiFunctionIndex(string GuiFunctionName)
		{
			if(GuiFunctionIndexes == null)
			{
				GuiFunctionIndexes = new Hashtable();
				for(int i = 0; i < GuiFunctionNames.Length; ++i)
				{
					GuiFunctionIndexes.Add(GuiFunctionNames[i], i);
				}
			}
			return (int)GuiFunctionIndexes[GuiFunctionName];

		}

		public enum RoleIndex : byte
		{
			/// <summary>
			/// Zero is the default byte value, so an unset role reads as no role.
			/// </summary>
			RoleInvalid = 0x00,
			RoleAdmin = 0xFF,
			/// <summary>
			/// Role1 to Role4 are single bits, while the admin role has all bits set; the read and
			/// write checks map Role1 to mask 0x01 up to Role4 to 0x08, not to these values.
			/// </summary>
			Role1 = 0x08,
			Role2 = 0x04,
			Role3 = 0x02,
			Role4 = 0x01,

			// The names Storage writes: Admin; the four device roles as RoleA..RoleD and by their slots' use
			// (Display1, Display2, Editor, Moderator: user names A..D); Unauthorized / Unknown for no role.
			Admin = RoleAdmin, RoleA = Role1, RoleB = Role2, RoleC = Role3, RoleD = Role4,
			Display1 = Role1, Display2 = Role2, Editor = Role3, Moderator = Role4, Unauthorized = RoleInvalid, Unknown = RoleInvalid
		}

		private const string role0Invalid = "Invalid Role";
		private const string roleAdminName = "Admin";
		/// <summary>
		/// Written as the Version attribute by ToXml; FromXml reads it but nothing depends on it.
		/// </summary>
		public static string aciVersion = "1.0.0.0";
		/// <summary>
		/// Sixteen bytes, the MD5 digest length from hashPassword; the initial zero bytes are one
		/// of the values CheckForEmptyPassword treats as no password.
		/// </summary>
		public byte[] venuePasswordHash0;
		public ArrayList users;
		public bool loaded;
		public bool saved;
		public bool loadFailed;
		/// <summary>
		/// While false, every node check grants access and IsAdmin reports true.
		/// </summary>
		public bool accessControlEnabled;
		/// <summary>
		/// Starts as a guest placeholder; only a successful Login or a load replaces it.
		/// </summary>
		public AccessControlUserInfo currentUser;
		public bool LoginSuccessful;

		private bool autoLogoutEnabled;
		/// <summary>
		/// Stored and returned only; nothing here acts on the timeout.
		/// </summary>
		private int autoLogoutMinutes;
		//
		// Checks whether the DeviceAdminPassword byte array is null, of the wrong
		// length or matches one of the default (empty) values.
		//
		public static bool CheckForEmptyPassword(byte[] DeviceAdminPassword)
		{

			// Anything other than exactly 16 bytes, the MD5 digest size, counts as empty.
			if(DeviceAdminPassword == null || DeviceAdminPassword.Length != 16)
			{
				return true;
			}

			byte[] emptyString = new byte[16]; // all zeros
			// The digest that hashPassword produces for an empty password is the second value
			// treated as empty.
			byte[] hashedEmptyPassword = hashPassword("");

			// see if it matches the default value(s)
			if(AreTwoMemoryBlocksSameUpToLen(emptyString, DeviceAdminPassword, emptyString.Length) ||
				AreTwoMemoryBlocksSameUpToLen(hashedEmptyPassword, DeviceAdminPassword, hashedEmptyPassword.Length))
			{
				return true;
			}

			return false;
		}

		public bool CheckForMatchingPassword(byte[] DeviceAdminPassword)
		{
			// An empty or malformed supplied password counts as a match, whatever venue hash is
			// stored.
			if(CheckForEmptyPassword(DeviceAdminPassword))
			{
				return true;
			}

			// Compares the full length of the stored hash; if the supplied array is shorter, the
			// comparison returns false.
			return AreTwoMemoryBlocksSameUpToLen(venuePasswordHash0,
												 DeviceAdminPassword,	
												 venuePasswordHash0.Length);
		}

		public AccessControlInfo()
		{
			venuePasswordHash0 = new byte[16];
			users = new ArrayList();
			loaded = false;
			saved = false;
			loadFailed = false;
			accessControlEnabled = false;
			currentUser = new AccessControlUserInfo("guest", "guest", null);
			LoginSuccessful = false;
			autoLogoutEnabled = false;
			autoLogoutMinutes = 10;
		}

		// Inactivity function
		public bool IsAutoLogoutEnabled()
		{
			return autoLogoutEnabled;
		}

		public int GetAutoLogoutMinutes()
		{
			return autoLogoutMinutes;
		}

		public void SetAutoLogout(bool enabled, int minutes)
		{
			autoLogoutEnabled = enabled;
			autoLogoutMinutes = minutes;
		}

		/// <summary>
		/// True when the two values share any set bit. With values 5 and 6, the AND is 4, so one
		/// shared flag is enough.
		/// </summary>
		public static bool isEnmPermissionsSet(eNmPermissions permissionSet, eNmPermissions permissionToCheck)
		{
			if((permissionSet & permissionToCheck) == 0)
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// For each role i from 0 to 3, bit i is a read-deny bit and bit i+4 is a write-deny bit.
		/// For ar = 0x21 this yields " [-W] [R-] [RW] [RW]".
		/// </summary>
		public static string AccessRightsToString(byte ar)
		{
			string retVal = "";
			for(int i = 0; i < 4; i++)
			{
				retVal += " [";
				if(((ar >> i) & 0x01) == 1) {retVal += "-"; }
				else { retVal += "R";}

				if(((ar >> (i+4)) & 0x01) == 1) {retVal += "-"; }
				else {retVal += "W";}

				retVal += "]";
			}
			return retVal;
		}

		/// <summary>
		/// Only the invalid and admin roles have names; Role1 to Role4 fall to the default text.
		/// </summary>
		public static string GetRoleNameFromIndex(RoleIndex index)
		{
			switch(index)
			{
				case RoleIndex.RoleInvalid:
					return role0Invalid;
				case RoleIndex.RoleAdmin:
					return roleAdminName;

				default:
					return "Invalid Role Index";
			}
		}

		/// <summary>
		/// Only the admin name maps back to a role; any other string, including "Invalid Role",
		/// gives RoleInvalid.
		/// </summary>
		public static RoleIndex GetRoleIndexFromName(string name)
		{
			if(name == roleAdminName)
			{
				return RoleIndex.RoleAdmin;
			}

			return RoleIndex.RoleInvalid;
		}

		public bool Login(string username, string password)
		{
			byte[] passwordToCompare = hashPassword(password);

			// Listed users are tried first, so a listed user named Admin with a wrong password
			// still gets the venue-hash fallback below.
			foreach(AccessControlUserInfo user in users)
			{
				if(user.userName == username)
				{
					// Compares the 16 bytes of the new digest, so a stored hash shorter than that
					// never matches.
					if(AreTwoMemoryBlocksSameUpToLen(passwordToCompare, user.passwordHash, passwordToCompare.Length))
					{
						currentUser = user;
						LoginSuccessful = true;
						return true;
					}
				}
			}

			// The admin name can always log in with the venue password, wrapped in a new user
			// object rather than one taken from the list.
			switch(username)
			{
				case roleAdminName:
					if(AreTwoMemoryBlocksSameUpToLen( passwordToCompare, venuePasswordHash0, passwordToCompare.Length ))
					{
						currentUser = new AccessControlUserInfo(username,
															venuePasswordHash0,
														  null);
						LoginSuccessful = true;
						return true;
					}

					break;
				default:
					break;
			}

			// A failed login clears LoginSuccessful but leaves currentUser as it was.
			LoginSuccessful = false;
			return false;
		}


		// add a user
		public bool AddUser(AccessControlUserInfo acui)
		{
			// check to see if that name exists for another user
			foreach(AccessControlUserInfo user in users)
			{
				// Names are compared with string ==, which is ordinal and case-sensitive. A
				// duplicate throws rather than returning false, so true is the only value this
				// method returns.
				if(user.userName == acui.userName)
				{
					Exception e = new Exception("User '" + acui.userName + "' already exists.");
					throw e;
				}
			}

			users.Add(acui);

			return true;
		}

		public bool DeleteUser(AccessControlUserInfo acui)
		{
			AccessControlUserInfo userToDelete = null;

			// Matching is by name, so a different object with the same name removes the stored
			// user.
			userToDelete = GetUserFromName(acui);

			if(userToDelete != null)
			{
				users.Remove(userToDelete);
				return true;			
			}

			return false;
		}

		public AccessControlUserInfo GetUserFromName(string name)
		{
			foreach(AccessControlUserInfo user in users)
			{
				if(user.userName == name)
				{
					return user;
				}
			}

			return null;
		}
		public AccessControlUserInfo GetUserFromName(AccessControlUserInfo userToFind)
		{
			foreach(AccessControlUserInfo user in users)
			{
				if(user.userName == userToFind.userName)
				{
					return user;
				}
			}

			return null;
		}


		/// <summary>
		/// The digest is computed first, but only the admin role has a stored venue password; any
		/// other role returns false and leaves venuePasswordHash0 unchanged.
		/// </summary>
		public bool SetVenuePassword(string password, RoleIndex index)
		{
			byte[] passwordHash = hashPassword(password);

			switch(index)
			{
				case RoleIndex.RoleAdmin:
					venuePasswordHash0 = passwordHash;
					break;
				default:
					return false;
			}

			return true;
		}



		/// <summary>
		/// The low nibble of nodeBits holds read-deny bits: Role1 uses 0x01, Role2 0x02, Role3 0x04
		/// and Role4 0x08. With nodeBits 0x05, Role3 is denied (0x05 &amp; 0x04 = 4) while Role2 is
		/// allowed.
		/// </summary>
		public bool IsReadable(ushort NodeId,  byte nodeBits)
		{
			if(accessControlEnabled)
			{
				RoleIndex roleForThisNode;

				// The admin user name skips the per-node role lookup entirely.
				if(currentUser.userName == AccessControlInfo.roleAdminName)
				{
					roleForThisNode = AccessControlInfo.RoleIndex.RoleAdmin;
				}
				else
				{
					roleForThisNode = currentUser.GetRoleForNode(NodeId);
				}
				switch(roleForThisNode)
				{
					case AccessControlInfo.RoleIndex.RoleAdmin:
						return true;

					case AccessControlInfo.RoleIndex.Role1:
						if((nodeBits & 0x01) == 0)
						{
							return true;
						}
						else
						{
							return false;
						}
					case AccessControlInfo.RoleIndex.Role2:
						if((nodeBits & 0x02) == 0)
						{
							return true;
						}
						else
						{
							return false;
						}

					case AccessControlInfo.RoleIndex.Role3:
						if((nodeBits & 0x04) == 0)
						{
							return true;
						}
						else
						{
							return false;
						}

					case AccessControlInfo.RoleIndex.Role4:
						if((nodeBits & 0x08) == 0)
						{
							return true;
						}
						else
						{
							return false;
						}

					// When access control is on, a user with no role for this node cannot read it.
					case AccessControlInfo.RoleIndex.RoleInvalid:
						return false;

					default:
						return false;


				}

			}
			else
			{
				return true;
			}
		}


		/// <summary>
		/// Ignores accessControlEnabled and currentUser and checks only the given role against the
		/// same bit mapping.
		/// </summary>
		public bool IsReadable(RoleIndex roleToCheck, byte nodeBits)
		{
			switch(roleToCheck)
			{
				case AccessControlInfo.RoleIndex.RoleAdmin:
					return true;

				case AccessControlInfo.RoleIndex.Role1:
					if((nodeBits & 0x01) == 0)
					{
						return true;
					}
					else
					{
						return false;
					}
				case AccessControlInfo.RoleIndex.Role2:
					if((nodeBits & 0x02) == 0)
					{
						return true;
					}
					else
					{
						return false;
					}

				case AccessControlInfo.RoleIndex.Role3:
					if((nodeBits & 0x04) == 0)
					{
						return true;
					}
					else
					{
						return false;
					}

				case AccessControlInfo.RoleIndex.Role4:
					if((nodeBits & 0x08) == 0)
					{
						return true;
					}
					else
					{
						return false;
					}

				case AccessControlInfo.RoleIndex.RoleInvalid:
					return true;

				default:
					return false;
			}
		}


		/// <summary>
		/// Shifts the write-deny nibble into the low nibble so the read mapping applies. nodeBits
		/// 0x21 becomes 0x02, denying Role2 write while Role1's read-deny bit is dropped.
		/// </summary>
		public bool IsWritable(ushort NodeId, byte nodeBits)
		{
			return IsReadable(NodeId, (byte)(nodeBits >> 4));
		}

		public bool IsWritable(RoleIndex role, byte nodeBits)
		{
			return IsReadable(role, (byte)(nodeBits >> 4));
		}

		// static LoadFromFile()
		public static AccessControlInfo LoadFromFile()
		{
			FileStream s = null;
			AccessControlInfo aci = null;

			try
			{
				BinaryFormatter b = new BinaryFormatter();

				string fileName  = "AccessControlInfo.bin";
				s = new FileStream(fileName, FileMode.Open);
				aci = (AccessControlInfo)b.Deserialize(s);
			}
			finally
			{
				if(s != null)
				{
					s.Close();
				}
			}

			// Login state is not carried over from the file: the current user is reset to guest.
			aci.currentUser = new AccessControlUserInfo("guest", "guest", null);
			aci.loaded = true;
			return aci;
		}

		/// <summary>
		/// Encodes the password as ASCII and returns its 16-byte MD5 digest, the length the other
		/// comparisons expect; a null password makes GetBytes throw.
		/// </summary>
		public static byte[] hashPassword(string password)
		{
			MD5 md5 = new MD5CryptoServiceProvider();
			ASCIIEncoding n = new ASCIIEncoding();
			return md5.ComputeHash(n.GetBytes(password));
		}


		/// <summary>
		/// FileMode.Create truncates any existing file. Any failure returns false without setting
		/// saved.
		/// </summary>
		public bool SaveToFile()
		{
			FileStream s = null;

			try
			{
				BinaryFormatter b = new BinaryFormatter();
				s = new FileStream("AccessControlInfo.bin", FileMode.Create, FileAccess.Write);
				b.Serialize(s, this); 
			}
			catch(Exception)
			{
				return false;
			}
			finally
			{
				if(s != null)
				{
					s.Close();
				}
			}

			saved = true;
			return true;
		}


		public void ToXml(XmlTextWriter w)
		{
			try
			{
				// serialize myself into binary to a byte[]
				BinaryFormatter b = new BinaryFormatter();
				// Holds the serialized object followed by the 20-byte HMAC-SHA1 digest that
				// FromXml reads back after deserializing.
				MemoryStream xmlStream = new MemoryStream();
				
				b.Serialize(xmlStream, this);

				// create a hash and append it to the binary info in a stream 
				// to store a checksum with the object

				// Create new SHA1 engine.
				byte[] key = {0,0,0,0,0,0,0,0};			// your key here
				HMACSHA1 hashmac = new HMACSHA1(key);

				byte[] hash = hashmac.ComputeHash(xmlStream);

				// Append the hash to the serialized info
				xmlStream.Write(hash, 0, hash.Length);
				byte[] xmlData = xmlStream.ToArray();

				w.WriteStartElement("DataAccessControl");
				w.WriteAttributeString("Version", aciVersion);
				// Len is the total byte count, object plus digest, which FromXml uses to size its
				// buffer.
				w.WriteAttributeString("Len", xmlData.Length.ToString());
				w.WriteBase64(xmlData, 0, xmlData.Length);
				w.WriteEndElement();
				// Exceptions are swallowed; saved then stays unchanged and the writer may hold a
				// partly written element.
				saved = true;
			}
			catch(Exception)
			{
			}

		}

		/// <summary>
		/// Compares only the first len bytes. The result is false if either array is shorter than
		/// len, and true when len is 0.
		/// </summary>
		public static bool AreTwoMemoryBlocksSameUpToLen(byte[] a, byte[] b, int len)
		{
			if(a.Length < len || b.Length < len)
			{
				return false;
			}
			for(int i = 0; i < len; i++)
			{
				if(a[i] != b[i]) return false;
			}
			return true;
		}


		/// <summary>
		/// Advances the reader one node and expects that node to be the DataAccessControl element.
		/// An empty element, or any other node, returns null without throwing.
		/// </summary>
		public static AccessControlInfo FromXml(XmlTextReader r)
		{
			AccessControlInfo aci = null;

			// read the chunk of base64 data off the xml

			// we need to read the next element first
			r.Read();
			byte[] persistedValue = null;
			if(r.IsEmptyElement) return aci;

			if(r.NodeType == XmlNodeType.Element)
			{
				switch(r.Name) 
				{
					case "DataAccessControl":
					{
						string s = r.GetAttribute("Version");		// save for future backward compatibility
						// A missing Len attribute converts to 0, giving an empty buffer, and the
						// deserialize below then fails into the wrapping catch.
						int len = Convert.ToInt32(r.GetAttribute("Len"));	
									
						persistedValue = new byte[len];
						r.ReadElementContentAsBase64(persistedValue, 0, len);
					}
					break;
				}
			}

			// deserialize myself from a memory stream 

			try
			{
				if(persistedValue != null)
				{
					MemoryStream xmlStream = new MemoryStream(persistedValue);
					xmlStream.Seek(0, SeekOrigin.Begin);
					BinaryFormatter b = new BinaryFormatter();
					// The binder limits which types the stream may create; any other type throws
					// during Deserialize.
					b.Binder = new AccessControlInfoBinder();
					aci = (AccessControlInfo)b.Deserialize(xmlStream);

					// deserialize the hash from the end of the serialized info

					// read the hash into its own buffer (20 bytes)
					byte[] checkSum = new byte[20];
					// Deserialize leaves the stream at the end of the object's bytes, so the next
					// 20 bytes are the appended HMAC-SHA1 digest.
					xmlStream.Read(checkSum, 0, 20);

					// serialize off the new in memory xmlDataBuffer ('this' without the dig signature)
					xmlStream = new MemoryStream();
					// Re-serializes the object just read so its digest can be recomputed for
					// comparison.
					b.Serialize(xmlStream, aci);

					// create a new sha1 checksum for 'this', but without the contain checksum

					// create a new HMACSHA1 engine.
					byte[] key = {0,0,0,0,0,0,0,0};			// your key here
					HMACSHA1 hashmac = new HMACSHA1(key);

					// get the new hmac code
					byte[] hashOrig = hashmac.ComputeHash(xmlStream);

					// compare &
					if(!AccessControlInfo.AreTwoMemoryBlocksSameUpToLen(hashOrig, checkSum, hashOrig.Length - 1))		// don't check the last byte in case it is \0x0A
					{
						// Marks the object before throwing; the catch below wraps this exception,
						// so the caller sees both messages.
						aci.loadFailed = true;
						throw new Exception("Unable to read in access control information from xml document.  Document has been modified");
					}

					aci.loaded	 = true;
				}
			}
			catch(Exception e)
			{
                // aci is still null when Deserialize itself failed, so there is no object to mark.
                if (aci != null)
                {
				    aci.loadFailed = true;
                }
				throw new Exception("Unable to read in access control information from xml document.  Error was" + e.ToString());
			}
			return aci;
		}


		/// <summary>
		/// devPermissions slots 0 to 3 belong to Role1 to Role4, so a device role needs at least
		/// four entries. A node flagged DisableAllAccess for the user's role is disabled.
		/// </summary>
		public bool IsDisabled(ushort nodeId, eNmPermissions[] devPermissions)
		{
			if(accessControlEnabled)
			{
				RoleIndex roleForThisNode;

				if(currentUser.userName == AccessControlInfo.roleAdminName)
				{
					roleForThisNode = AccessControlInfo.RoleIndex.RoleAdmin;
				}
				else
				{
					roleForThisNode = currentUser.GetRoleForNode(nodeId);
				}

				switch(roleForThisNode)
				{
					case AccessControlInfo.RoleIndex.RoleAdmin:
						return false;

					case AccessControlInfo.RoleIndex.Role1:
						return isEnmPermissionsSet(devPermissions[0], eNmPermissions.DisableAllAccess);

					case AccessControlInfo.RoleIndex.Role2:
						return isEnmPermissionsSet(devPermissions[1], eNmPermissions.DisableAllAccess);

					case AccessControlInfo.RoleIndex.Role3:
						return isEnmPermissionsSet(devPermissions[2], eNmPermissions.DisableAllAccess);

					case AccessControlInfo.RoleIndex.Role4:
						return isEnmPermissionsSet(devPermissions[3], eNmPermissions.DisableAllAccess);

					// With access control on, a user with no role for this node sees it disabled.
					case AccessControlInfo.RoleIndex.RoleInvalid:
						return true;

					default:
						return false;
				}
			}
			else
			{
				return false;
			}
		}


		/// <summary>
		/// Checks only the given role and ignores accessControlEnabled. A byte value that is not a
		/// listed role is treated as disabled.
		/// </summary>
		public bool IsDisabled(RoleIndex roleToCheck, eNmPermissions[] devPermissions)
		{

			switch(roleToCheck)
			{
				case AccessControlInfo.RoleIndex.RoleAdmin:
					return false;

				case AccessControlInfo.RoleIndex.Role1:
					return isEnmPermissionsSet(devPermissions[0], eNmPermissions.DisableAllAccess);

				case AccessControlInfo.RoleIndex.Role2:
					return isEnmPermissionsSet(devPermissions[1], eNmPermissions.DisableAllAccess);

				case AccessControlInfo.RoleIndex.Role3:
					return isEnmPermissionsSet(devPermissions[2], eNmPermissions.DisableAllAccess);

				case AccessControlInfo.RoleIndex.Role4:
					return isEnmPermissionsSet(devPermissions[3], eNmPermissions.DisableAllAccess);

				case AccessControlInfo.RoleIndex.RoleInvalid:
					return false;

				default:
					return true;
			}
		}


		/// <summary>
		/// A device role must first pass IsDisabled on its slot, which looks up the role again, and
		/// then have the desired flag in that same slot. For Role2, devPermissions[1] must lack
		/// DisableAllAccess and share a bit with desiredPermission.
		/// </summary>
		public bool IsDoable(ushort nodeId, eNmPermissions desiredPermission, eNmPermissions[] devPermissions)
		{
			if(accessControlEnabled)
			{
				RoleIndex roleForThisNode;

				if(currentUser.userName == AccessControlInfo.roleAdminName)
				{
					roleForThisNode = AccessControlInfo.RoleIndex.RoleAdmin;
				}
				else
				{
					roleForThisNode = currentUser.GetRoleForNode(nodeId);
				}
				
				switch(roleForThisNode)
				{
					case AccessControlInfo.RoleIndex.RoleAdmin:
						return true;

					case AccessControlInfo.RoleIndex.Role1:
						if(IsDisabled(nodeId, devPermissions))
						{
							return false;
						}
						return isEnmPermissionsSet(devPermissions[0], desiredPermission);

					case AccessControlInfo.RoleIndex.Role2:
						if(IsDisabled(nodeId, devPermissions))
						{
							return false;
						}
						return isEnmPermissionsSet(devPermissions[1], desiredPermission);

					case AccessControlInfo.RoleIndex.Role3:
						if(IsDisabled(nodeId, devPermissions))
						{
							return false;
						}
						return isEnmPermissionsSet(devPermissions[2], desiredPermission);

					case AccessControlInfo.RoleIndex.Role4:
						if(IsDisabled(nodeId, devPermissions))
						{
							return false;
						}
						return isEnmPermissionsSet(devPermissions[3], desiredPermission);

					case AccessControlInfo.RoleIndex.RoleInvalid:
						return false;

					default:
						return false;
				}
			}
			else
			{
				return true;
			}
		}


		/// <summary>
		/// Same slot rules as the node overload, but for a caller-chosen role and regardless of
		/// accessControlEnabled.
		/// </summary>
		public bool IsDoable(RoleIndex roleToCheck, eNmPermissions desiredPermission, eNmPermissions[] devPermissions)
		{
			switch(roleToCheck)
			{
				case AccessControlInfo.RoleIndex.RoleAdmin:
					return true;

				case AccessControlInfo.RoleIndex.Role1:
					if(IsDisabled(roleToCheck, devPermissions))
					{
						return false;
					}
					return isEnmPermissionsSet(devPermissions[0], desiredPermission);

				case AccessControlInfo.RoleIndex.Role2:
					if(IsDisabled(roleToCheck, devPermissions))
					{
						return false;
					}
					return isEnmPermissionsSet(devPermissions[1], desiredPermission);

				case AccessControlInfo.RoleIndex.Role3:
					if(IsDisabled(roleToCheck, devPermissions))
					{
						return false;
					}
					return isEnmPermissionsSet(devPermissions[2], desiredPermission);

				case AccessControlInfo.RoleIndex.Role4:
					if(IsDisabled(roleToCheck, devPermissions))
					{
						return false;
					}
					return isEnmPermissionsSet(devPermissions[3], desiredPermission);

				case AccessControlInfo.RoleIndex.RoleInvalid:
					return true;

				default:
					return false;
			} // end switch
		}
		/// <summary>
		/// Admin status is decided by the user name alone, and every user counts as admin while
		/// access control is off.
		/// </summary>
		public bool IsAdmin(AccessControlUserInfo user)
		{
			if(accessControlEnabled)
			{
				if(user.userName == roleAdminName)
				{
					return true;
				}
				else
				{
					return false;
				}
			}
			else
			{
				return true;
			}
		}
		public bool IsAdmin()
		{
			if(accessControlEnabled)
			{
				if(currentUser.userName == roleAdminName)
				{
					return true;
				}
				else
				{
					return false;
				}
			}
			else
			{
				return true;
			}
		}
		/// <summary>
		/// The first deviceRoles entry for the node decides; a node with no entry counts as admin.
		/// </summary>
		public bool IsAdmin(ushort node)
		{
			if(IsAdmin()) // Check the system admin first
			{
				return true;
			}
			else // Otherwise find the node and see if that role is the admin one
			{
				foreach(RoleNodeInfo d in currentUser.deviceRoles)
				{
					if(d.node == node)
					{
						if(d.role == RoleIndex.RoleAdmin)
						{
							return true;
						}
						else
						{
							return false;
						}
					}
				}
			}
			return true; // If not found we can access it
		}
		// 3.5.0.0+ Information
		public bool IsAllowedCustomPanelAccess(string formId)
		{
			// If we don't have a form ID, then that means we are NOT using
			// a custom panel, and we shouldn't limit access.
			if(formId == null)
				return true;
			// Also, if the acl is disabled, or we are admin, we shouldn't limit access.
			if((!this.accessControlEnabled) || (this.IsAdmin(this.currentUser)))
				return true;
			else // Otherwise check
				return this.currentUser.GetCustomPanelAccess(formId);
		}
		/// <summary>
		/// Same gates as IsAllowedCustomPanelAccess, but asks the user's modify right for the
		/// panel.
		/// </summary>
		public bool IsAllowedCustomPanelModify(string formId)
		{
			// If we don't have a form ID, then that means we are NOT using
			// a custom panel, and we shouldn't limit access.
			if(formId == null)
				return true;
			// Also, if the acl is disabled, or we are admin, we shouldn't limit access.
			if((!this.accessControlEnabled) || (this.IsAdmin(this.currentUser)))
				return true;
			else // Otherwise check
				return this.currentUser.GetCustomPanelModify(formId);
		}
		/// <summary>
		/// Passes the index to the current user as an int.
		/// </summary>
		public bool IsAllowedGuiFunction(GuiFunctionIndexes index)
		{
			// If the acl is disabled, or we are admin, we shouldn't limit access.
			if((!this.accessControlEnabled) || (this.IsAdmin(this.currentUser)))
				return true;
			else // Otherwise check
				return this.currentUser.CheckGuiFunction((int)index);
		}
	}

	/// <summary>
	/// Restricts the deserialization of a venue's access control data to the types an AccessControlInfo holds.
	/// </summary>
	internal sealed class AccessControlInfoBinder : SerializationBinder
	{
		/// <summary>
		/// Types FromXml may create while deserializing; matching is by full type name only.
		/// </summary>
		private static readonly Type[] _allowedTypes = new Type[]
		{
			typeof(AccessControlInfo), typeof(AccessControlUserInfo), typeof(RoleNodeInfo), typeof(RoleNodeInfo[]),
			typeof(AccessControlInfo.RoleIndex), typeof(ArrayList), typeof(Hashtable)
		};

		/// <summary>
		/// Any type not in the list throws SerializationException, which FromXml wraps in its own
		/// exception.
		/// </summary>
		public override Type BindToType(string assemblyName, string typeName)
		{
			// The assembly name is ignored, so a type with a matching full name from any assembly
			// binds to the local type.
			Type allowed = Array.Find(_allowedTypes, t => t.FullName == typeName);
			if(allowed == null)
			{
				throw new SerializationException("Unexpected type in access control data: " + typeName);
			}
			return allowed;
		}
	}
}
