using System;

namespace TELTANEX.VALRIBEX.Utils
{
    /// <summary>
    /// Gives a property its place in the property grid: lower orders come first.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class PropertyOrderAttribute : Attribute
    {
        private readonly int _order;

        public PropertyOrderAttribute(int order)
        {
            _order = order;
        }

        public int Order
        {
            get { return _order; }
        }
    }
}
