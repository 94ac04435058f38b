using System;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;

namespace TELTANEX.VALRIBEX.Utils
{
    /// <summary>
    /// Converts an enum value to the text of its [Description] attribute and back; a value without one uses its name.
    /// </summary>
    public class EnumDescConverter : EnumConverter
    {
        private readonly Type _enumType;

        public EnumDescConverter(Type enumType) : base(enumType)
        {
            _enumType = enumType;
        }

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            if (destinationType == typeof(string) && value != null && _enumType.IsInstanceOfType(value))
            {
                FieldInfo fi = _enumType.GetField(Enum.GetName(_enumType, value) ?? value.ToString());
                DescriptionAttribute da = fi == null ? null : (DescriptionAttribute)Attribute.GetCustomAttribute(fi, typeof(DescriptionAttribute));
                return da != null ? da.Description : value.ToString();
            }
            return base.ConvertTo(context, culture, value, destinationType);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            string text = value as string;
            if (text != null)
            {
                foreach (FieldInfo fi in _enumType.GetFields(BindingFlags.Public | BindingFlags.Static))
                {
                    DescriptionAttribute da = (DescriptionAttribute)Attribute.GetCustomAttribute(fi, typeof(DescriptionAttribute));
                    if ((da != null && da.Description == text) || fi.Name == text)
                        return fi.GetValue(null);
                }
            }
            return base.ConvertFrom(context, culture, value);
        }
    }
}
