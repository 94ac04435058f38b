using System;

namespace TELTANEX.VALRIBEX.Storage
{
    /// <summary>
    /// Identifies a panel (form) of a device or of the venue; written to XML as its string.
    /// </summary>
    [Serializable]
    public class FormId
    {
        public static string UNINITIALIZED_ID = Guid.Empty.ToString();

        private readonly string _id;

        public FormId(FormId source)
        {
            _id = source._id;
        }

        private FormId(string id)
        {
            _id = id;
        }

        public static FormId FromString(string id)
        {
            return new FormId(id);
        }

        public override string ToString()
        {
            return _id;
        }

        public override bool Equals(object obj)
        {
            FormId other = obj as FormId;
            return !ReferenceEquals(other, null) && other._id == _id;
        }

        public override int GetHashCode()
        {
            return _id == null ? 0 : _id.GetHashCode();
        }

        public static bool operator ==(FormId a, FormId b)
        {
            if (ReferenceEquals(a, null))
                return ReferenceEquals(b, null);
            return a.Equals(b);
        }

        public static bool operator !=(FormId a, FormId b)
        {
            return !(a == b);
        }
    }
}
