/*
 * Pairs a stream's GOOD, WARNING or BAD state with a settable timestamp.
 */
namespace TELTANEX.VALRIBEX.Storage.AVB
{
    using System;

    public interface IState
    {
        AvbConstants.StreamState StreamState { get; set; }
        DateTime StateTimestamp { get; set; }
    }
}
