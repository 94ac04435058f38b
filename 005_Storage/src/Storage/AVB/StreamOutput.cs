/*
 * A venue device that also carries a settable mute-on-invalid-signal flag.
 */
namespace TELTANEX.VALRIBEX.Storage.AVB
{
    using TELTANEX.VALRIBEX.TeltaNexApp;
    using TELTANEX.VALRIBEX.Storage.Interfaces;

    public interface IStreamOutput : IVenueDevice
    {
        bool StreamMutedFromSignalInvalid { get; set; }
    }
}
