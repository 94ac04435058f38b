using System;
using System.IO;

namespace TELTANEX.VALRIBEX.Storage
{
    /// <summary>
    /// What Object puts on the clipboard when objects are copied: the copy's id and the objects' XML.
    /// </summary>
    [Serializable]
    public class ObjectClipboardClass
    {
        public uint id;
        public MemoryStream stream;
    }
}
