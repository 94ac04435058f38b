namespace TELTANEX.VALRIBEX.Storage.Interfaces
{
    /// <summary>
    /// Implemented by devices whose front panel can be locked
    /// </summary>
    public interface ILockFrontPanel
    {
        /// <summary>
        /// Reports the state that LockFrontPanel and UnlockFrontPanel change.
        /// </summary>
        bool FrontPanelIsLocked { get; }
        void LockFrontPanel();
        void UnlockFrontPanel();
    }
}
