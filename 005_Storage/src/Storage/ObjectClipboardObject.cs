using System.Windows.Forms;

namespace TELTANEX.VALRIBEX.Storage
{
    /// <summary>
    /// The clipboard data object that carries an ObjectClipboardClass under the format "ObjectClipboardObject".
    /// </summary>
    public class ObjectClipboardObject : DataObject
    {
    }
}
