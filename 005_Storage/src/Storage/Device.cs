/*
 * Extends TeltaNexDevice with only a public AssociatedDevice field, a bool that starts false until
 * something sets it.
 */
namespace TELTANEX.VALRIBEX.Storage
{
    using TELTANEX.VALRIBEX.Utils;
    using TELTANEX.VALRIBEX.Storage.Interfaces;
    using TELTANEX.VALRIBEX.Storage.Exceptions;
    using TELTANEX.VALRIBEX.TeltaNexApp;
    using TELTANEX.VALRIBEX.TeltaNexEventLog;
    using TELTANEX.VALRIBEX.Storage.AVB;

    public class Device : TeltaNexDevice
    {
        #region Properties

        #region HiQNet
        public bool AssociatedDevice;
        #endregion  HiQNet
        #endregion Properties
    }
}
