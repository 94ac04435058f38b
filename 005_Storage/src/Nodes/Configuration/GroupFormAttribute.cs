using System;

namespace TELTANEX.VALRIBEX.Storage
{
    /// <summary>
    /// This is used to define which nodes are to be used bundled (grouped) together when creating a new scene.
    /// NodeTypes will iteratively call NewObject.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class GroupFormAttribute : Attribute
    {
        private Type[] _nodetypes;

        public GroupFormAttribute(Type[] nodetypes)
        {
            _nodetypes = nodetypes;
        }

        public Type[] NodeTypes
        {
            get { return _nodetypes; }
        }
    }
}
