using System;
using System.Globalization;
using System.Xml;
using TELTANEX.VALRIBEX.Networking;

namespace TELTANEX.VALRIBEX.Storage
{
    /// <summary>
    /// A HiQnet state variable: one value of an Object (a device parameter) with its ID, class, type, range and flags.
    /// A change made through SetValue or FireChangeNotification is reported to the program (SvChanged) and,
    /// through the net delegate the StateVariableCollection sets, to the owning Object, which sends it to the device.
    /// </summary>
    public class StateVariable : IDisposable
    {
        private ushort _id;
        private ushort _classID;
        private string _name = String.Empty;
        private eSvValueTypes _dataType;
        private object _value;
        private object _min;
        private object _max;
        private object _defaultValue;
        private SVFLAGS _flags;
        private byte _accessRights;
        private eSvControlLaw _controlLaw;
        private Object _parent;
        private bool _isDisposed;
        private SvChangeHandler _netDelegate;

        public event SvChangeHandler SvChanged;

        public StateVariable(Object parent, ushort id, ushort classID, string name, eSvValueTypes dataType, object value, object min, object max)
        {
            _parent = parent;
            _id = id;
            _classID = classID;
            _name = name;
            _dataType = dataType;
            _value = value;
            _defaultValue = value;
            _min = min;
            _max = max;
        }

        public ushort ID { get { return _id; } }

        public ushort ClassID { get { return _classID; } }

        public string Name { get { return _name; } }

        public eSvValueTypes DataType { get { return _dataType; } }

        public object Value
        {
            get { return _value; }
            set { _value = ToDataType(value); }
        }

        public string StringValue
        {
            get { return Convert.ToString(_value, CultureInfo.InvariantCulture); }
            set { Value = value; }
        }

        public object Min { get { return _min; } }

        public object Max { get { return _max; } }

        public object DefaultValue { get { return _defaultValue; } }

        public SVFLAGS Flags { get { return _flags; } }

        public byte AccessRights
        {
            get { return _accessRights; }
            set { _accessRights = value; }
        }

        public eSvControlLaw ControlLaw { get { return _controlLaw; } }

        public Object Parent
        {
            get { return _parent; }
            set { _parent = value; }
        }

        public bool IsDisposed { get { return _isDisposed; } }

        /// <summary>
        /// The unit the value is in, and the format its text is written with (null: the value's own text).
        /// </summary>
        public eSvUnits UnitType { get; set; }

        public string UnitStringFormat { get; set; }

        /// <summary>
        /// Whether the object's HTML view leaves this state variable out.
        /// </summary>
        public bool ExplorerExclude { get; set; }

        /// <summary>
        /// Whether the program may read the value: always, unless the device marks it developer-only.
        /// </summary>
        public bool IsReadable
        {
            get { return (_flags & SVFLAGS.DeveloperOnly) == 0; }
        }

        /// <summary>
        /// Whether the current user's access rights let the value be read / written on this device.
        /// </summary>
        public bool AccessControlIsReadable
        {
            get { return _parent == null || _parent.AccessControlIsReadable(_accessRights); }
        }

        public bool AccessControlIsWriteable
        {
            get { return _parent == null || _parent.AccessControlIsWritable(_accessRights); }
        }

        /// <summary>
        /// The value as text in the given format, followed by the unit's name when asked.
        /// </summary>
        public string GetUnitString(eSvUnits unit, string format, bool withUnits)
        {
            string text;
            if (!string.IsNullOrEmpty(format) && _value is IFormattable)
                text = ((IFormattable)_value).ToString(format, CultureInfo.CurrentCulture);
            else
                text = StringValue;
            if (withUnits && unit != eSvUnits.none)
                text += " " + unit.ToString();
            return text;
        }

        /// <summary>
        /// Keeps the value in the state-variable database (SVDataBaseData) instead of in memory: the value is written there now.
        /// </summary>
        public void PushToDataBase()
        {
            if (_dataBase == null)
            {
                _dataBase = new SVDataBaseData();
                _dataBase.ID = _id;
                _dataBase.ClassID = _classID;
                _dataBase.Name = _name;
                _dataBase.DataType = _dataType;
                _dataBase.Min = _min;
                _dataBase.Max = _max;
                _dataBase.DefaultValue = _defaultValue;
                _dataBase.AccessRights = _accessRights;
                _dataBase.ControlLaw = _controlLaw;
            }
            _dataBase.Value = _value;
        }

        private SVDataBaseData _dataBase;

        /// <summary>
        /// The value as a percentage of the range (HiQnet percent: 0 .. 65536 * 100 spans Min .. Max).
        /// </summary>
        public int _Percent
        {
            get
            {
                double min = ToDouble(_min), max = ToDouble(_max);
                if (max <= min)
                    return 0;
                return (int)Math.Round((ToDouble(_value) - min) / (max - min) * PERCENT_SCALE);
            }
            set
            {
                double min = ToDouble(_min), max = ToDouble(_max);
                Value = min + (max - min) * value / PERCENT_SCALE;
            }
        }

        /// <summary>
        /// Moves the value by a percentage of the range, kept within Min .. Max.
        /// </summary>
        public int _BumpPercent
        {
            set { _Percent = Math.Max(0, Math.Min(PERCENT_SCALE, _Percent + value)); }
        }

        private const int PERCENT_SCALE = 65536 * 100;

        /// <summary>
        /// Moves the value by an amount given in the type of the bump, kept within Min .. Max.
        /// </summary>
        public void _Bump(eSvValueTypes type, object amount)
        {
            double v = ToDouble(_value) + ToDouble(amount);
            if (_min != null && v < ToDouble(_min))
                v = ToDouble(_min);
            if (_max != null && v > ToDouble(_max))
                v = ToDouble(_max);
            Value = v;
        }

        public void SetValue(object sender, object value)
        {
            Value = value;
            FireChangeNotification(sender, eSvChangeType.Value);
        }

        public eSvCompare Compare(object value)
        {
            object v = ToDataType(value);
            if (v is IComparable && _value != null && v.GetType() == _value.GetType())
            {
                int c = ((IComparable)_value).CompareTo(v);
                return c < 0 ? eSvCompare.LessThan : (c > 0 ? eSvCompare.GreaterThan : eSvCompare.EqualTo);
            }
            return Equals(StringValue, Convert.ToString(v, CultureInfo.InvariantCulture)) ? eSvCompare.EqualTo : eSvCompare.NotComparable;
        }

        public StateVariable Clone(Object newParent)
        {
            StateVariable sv = (StateVariable)MemberwiseClone();
            sv._parent = newParent;
            sv._netDelegate = null;
            sv.SvChanged = null;
            return sv;
        }

        public void Assign(StateVariable sv)
        {
            _name = sv._name;
            _dataType = sv._dataType;
            _value = sv._value;
            _min = sv._min;
            _max = sv._max;
            _defaultValue = sv._defaultValue;
            _flags = sv._flags;
            _accessRights = sv._accessRights;
            _controlLaw = sv._controlLaw;
        }

        /// <summary>
        /// Tells the program (SvChanged) and the network side (the net delegate) about a change made here:
        /// the venue now differs from its file.
        /// </summary>
        public void FireChangeNotification(object sender, eSvChangeType type)
        {
            TeltaNexStorage.IsDirty = true;
            FireAppNotification(sender, type);
            if (_netDelegate != null)
                _netDelegate(sender, this, type);
        }

        /// <summary>
        /// Tells only the program about a change (a value that came from the device).
        /// </summary>
        public void FireAppNotification(object sender, eSvChangeType type)
        {
            SvChangeHandler handler = SvChanged;
            if (handler != null)
                handler(sender, this, type);
        }

        public void SetNetDelegate(SvChangeHandler netDelegate)
        {
            _netDelegate = netDelegate;
        }

        public void SetName(object sender, string name)
        {
            _name = name;
            FireChangeNotification(sender, eSvChangeType.Name);
        }

        public void SetMin(object sender, object min)
        {
            _min = ToDataType(min);
            FireChangeNotification(sender, eSvChangeType.Min);
        }

        public void SetMax(object sender, object max)
        {
            _max = ToDataType(max);
            FireChangeNotification(sender, eSvChangeType.Max);
        }

        public void SetDefaultValue(object sender, object defaultValue)
        {
            _defaultValue = ToDataType(defaultValue);
            FireChangeNotification(sender, eSvChangeType.DefaultValue);
        }

        public void SetFlags(object sender, SVFLAGS flags)
        {
            _flags = flags;
            FireChangeNotification(sender, eSvChangeType.Flags);
        }

        public void SetAccessRights(object sender, byte accessRights)
        {
            _accessRights = accessRights;
            FireChangeNotification(sender, eSvChangeType.AccessRights);
        }

        /// <summary>
        /// Writes the state variable as a &lt;StateVariable Name ID ClassID&gt; element (the form SV_XmlConverter reads)
        /// holding its &lt;VALUE&gt;, inside the STATE_VARIABLE element the Object has started.
        /// </summary>
        public void ToXml(XmlTextWriter w)
        {
            w.WriteStartElement("StateVariable");
            w.WriteAttributeString("Name", _name);
            w.WriteAttributeString("ID", _id.ToString());
            w.WriteAttributeString("ClassID", _classID.ToString());
            w.WriteStartElement("VALUE");
            byte[] bytes = _value as byte[];
            w.WriteString(bytes != null ? Convert.ToBase64String(bytes) : StringValue);
            w.WriteEndElement();
            w.WriteEndElement();
        }

        /// <summary>
        /// Reads the value from the STATE_VARIABLE element the reader stands on, leaving it on its end.
        /// </summary>
        public void FromXml(XmlTextReader r)
        {
            if (r.IsEmptyElement)
                return;
            while (r.Read())
            {
                if (r.NodeType == XmlNodeType.Element && r.Name == "VALUE")
                {
                    string text = r.ReadString();
                    Value = (_value is byte[] || _dataType == eSvValueTypes.Block || _dataType == eSvValueTypes.BigBlock)
                        ? (object)Convert.FromBase64String(text) : text;
                }
                else if (r.NodeType == XmlNodeType.EndElement && r.Name == "STATE_VARIABLE")
                    break;
            }
        }

        public void Dispose()
        {
            _isDisposed = true;
            if (_dataBase != null)
                _dataBase.Dispose();
            SvChanged = null;
            _netDelegate = null;
        }

        private static double ToDouble(object value)
        {
            return value == null ? 0 : Convert.ToDouble(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Converts a value to the CLR type of this state variable's HiQnet data type.
        /// </summary>
        private object ToDataType(object value)
        {
            if (value == null)
                return null;
            Type t;
            switch (_dataType)
            {
                case eSvValueTypes.Byte: t = typeof(sbyte); break;
                case eSvValueTypes.UByte: t = typeof(byte); break;
                case eSvValueTypes.Word: t = typeof(short); break;
                case eSvValueTypes.UWord: t = typeof(ushort); break;
                case eSvValueTypes.Long: t = typeof(int); break;
                case eSvValueTypes.ULong: t = typeof(uint); break;
                case eSvValueTypes.Float: t = typeof(float); break;
                case eSvValueTypes.Dfloat: t = typeof(double); break;
                case eSvValueTypes.String: t = typeof(string); break;
                case eSvValueTypes.Long64: t = typeof(long); break;
                case eSvValueTypes.ULong64: t = typeof(ulong); break;
                default: return value;
            }
            if (value.GetType() == t)
                return value;
            if (t != typeof(string) && t != typeof(float) && t != typeof(double))
                return Convert.ChangeType(Math.Round(Convert.ToDouble(value, CultureInfo.InvariantCulture)), t, CultureInfo.InvariantCulture);
            return Convert.ChangeType(value, t, CultureInfo.InvariantCulture);
        }
    }
}
