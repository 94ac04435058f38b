using System.Windows.Forms;

namespace TELTANEX.VALRIBEX.Storage.Interfaces
{
    /// <summary>
    /// All devices that need to generate signals for mics and lines on output channels
    /// must implement this interface.   This is to allow the macro processor to generate
    /// the correct commands for macros
    /// </summary>
    public interface IDoSignalGeneration
    {
        /// <summary>
        /// Returns the state variable for the signal generator's mode
        /// ( see SignalGenerationMode )
        /// </summary>
        /// <param name="channelNumber">From "0"  through "4".</param>
        StateVariable GetSigGenMode(int channelNumber, SignalGenerationMode mode);

        /// <summary>
        /// Returns the state variable for the signal generator's frequency
        /// ( see SignalGenerationMode )
        /// </summary>
        StateVariable GetSigGenFrequency();

        /// <summary>
        /// Returns the state variable for the signal generator's amplitude
        /// </summary>
        /// <param name="channelNumber">From "0"  through "4".</param>
        StateVariable GetSigGenAttenuation(int channelNumber, SignalGenerationMode mode);

        /// <summary>
        /// Returns the state variable for the signal generator's enable
        /// </summary>
        /// <param name="channelNumber">From "0"  through "4".</param>
        StateVariable GetSigGenEnable(int channelNumber, SignalGenerationMode mode);

        /// <summary>
        /// Returns the state variable for setting the polarity
        /// </summary>
        /// <param name="channelNumber">From "0"  through "4".</param>
        StateVariable GetPolarity(int channelNumber);

        /// <summary>
        /// Returns the state variable for setting the impedance
        /// </summary>
        /// <param name="channelNumber">From "0"  through "4".</param>
        StateVariable GetImpedance(int channelNumber);
    }

    /// <summary>
    /// This enumeration type enumerates the different signal generator modes.
    /// </summary>
    public enum SignalGenerationMode
    {
        /// <summary>
        /// White noise
        /// </summary>
        White,
        /// <summary>
        /// Pink noise
        /// </summary>
        Pink,
        /// <summary>
        /// Sine wave
        /// </summary>
        Sine
    } // end enum SignalGenerationMode
} // end namespace
