namespace TELTANEX.VALRIBEX.Storage.AVB
{
    using System;
    
    public delegate void ValidationEventHandler(object sender, ValidationEventArguments args);
    
    /// <summary>
    /// Notifes when a stream changes state
    /// </summary>
    public interface INotifier
    {
        event EventHandler StreamStateChanged;
    }
}
