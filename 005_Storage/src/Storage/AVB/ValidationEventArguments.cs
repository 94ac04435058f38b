namespace TELTANEX.VALRIBEX.Storage.AVB
{
    using System;

    /// <summary>
    /// The arguments of IValidator.ValidationChanged (ValidationEventHandler); no member of them is used.
    /// </summary>
    public class ValidationEventArguments : EventArgs
    {
    }
}
