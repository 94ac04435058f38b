namespace TELTANEX.VALRIBEX.Storage
{
    /// <summary>
    /// Wraps a form that a device or object produces (Object.Edit, Node.FormFactory) for the program to host.
    /// </summary>
    public class FormProxy
    {
    }
}
