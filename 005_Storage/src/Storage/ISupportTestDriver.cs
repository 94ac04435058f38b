#region Usings
#endregion

namespace TELTANEX.VALRIBEX.Storage
{
    /// <summary>
    /// Implemeters of this interface support executing Cmds from a Test Driver.
    /// </summary>
    public interface ISupportTestDriver
    {
        /// <summary>
        /// Executes a Test Cmd
        /// </summary>
        /// <param name="cmd">The Cmd to execute</param>
        /// <param name="args">Optional arguments for the Cmd</param>
        /// <returns>true if Cmd was executed</returns>
        bool ExecuteTestCmd(string cmd, params object[] args);

        /// <summary>
        /// Lists all supported Test Cmds
        /// </summary>
        /// <param name="cmds">[out] array of strings</param>
        /// <returns>true if there was at least 1 supported Cmd</returns>
        bool ListTestCmds(ref string[] cmds);
    }
}
