/*
 * Declares twenty-five public events on IQMessaging. Every add and remove accessor locks the
 * instance and then combines the handler into, or removes it from, one two-letter member. Each
 * event uses its own member, so subscribing to one event never changes another event's handlers.
 * The same lock object guards all of them, so subscription changes to different events on one
 * instance also wait on each other.
 */
namespace TELTANEX.VALRIBEX.Networking
{
  public partial class IQMessaging
  {
    /// <summary>
    /// Handlers are combined into bp. The accessors do nothing beyond that, so a null handler goes
    /// straight into the combine.
    /// </summary>
    public event IQMessaging.ReceiveMultiSvGetValueStringHandler ReceiveMultiSvGetValueString
    {
      // The += is a read, combine and write on bp. The lock stops two threads subscribing at the
      // same moment from both reading the old value, which would drop one of their handlers.
      add { lock (this) { bp += value; } }
      // If bp holds a delegate, removing a handler that was never added leaves it unchanged. A
      // handler added twice needs two removals, because each removal drops only the last matching
      // occurrence.
      remove { lock (this) { bp -= value; } }
    }

    /// <summary>
    /// Same locked pattern as above, but it writes to bq. Handlers added here are kept apart from
    /// those of ReceiveMultiSvGetValueString.
    /// </summary>
    public event IQMessaging.ReceiveMultiSvGetValueStringInfoHandler ReceiveMultiSvGetValueStringInfo
    {
      add { lock (this) { bq += value; } }
      remove { lock (this) { bq -= value; } }
    }

    public event IQMessaging.ReceiveMultiSvBumpHandler ReceiveMultiSvBump
    {
      add { lock (this) { br += value; } }
      remove { lock (this) { br -= value; } }
    }

    public event IQMessaging.ReceiveMultiSvBumpPercentHandler ReceiveMultiSvBumpPercent
    {
      add { lock (this) { bs += value; } }
      remove { lock (this) { bs -= value; } }
    }

    /// <summary>
    /// Uses bt under the same lock as the other events.
    /// </summary>
    public event IQMessaging.ReceiveRequestAddressHandler ReceiveRequestAddress
    {
      add { lock (this) { bt += value; } }
      remove { lock (this) { bt -= value; } }
    }

    public event IQMessaging.ReceiveAddressUsedHandler ReceiveAddressUsed
    {
      add { lock (this) { bu += value; } }
      remove { lock (this) { bu -= value; } }
    }

    public event IQMessaging.ReceiveSetAddressHandler ReceiveSetAddress
    {
      add { lock (this) { bv += value; } }
      remove { lock (this) { bv -= value; } }
    }

    /// <summary>
    /// Uses bw. The next event writes to bx, and the one after that to bz.
    /// </summary>
    public event IQMessaging.ReceiveMultiSvGetAttributesHandler ReceiveMultiSvGetAttributes
    {
      add { lock (this) { bw += value; } }
      remove { lock (this) { bw -= value; } }
    }

    public event IQMessaging.ReceiveMultiSvGetAttributesInfoHandler ReceiveMultiSvGetAttributesInfo
    {
      add { lock (this) { bx += value; } }
      remove { lock (this) { bx -= value; } }
    }

    public event IQMessaging.ReceiveMultiSvSetAttributesHandler ReceiveMultiSvSetAttributes
    {
      add { lock (this) { bz += value; } }
      remove { lock (this) { bz -= value; } }
    }

    /// <summary>
    /// Uses ca. The next event writes to cc.
    /// </summary>
    public event IQMessaging.ReceiveGetAttributesHandler ReceiveGetAttributes
    {
      add { lock (this) { ca += value; } }
      remove { lock (this) { ca -= value; } }
    }

    public event IQMessaging.ReceiveGetAttributesInfoHandler ReceiveGetAttributesInfo
    {
      add { lock (this) { cc += value; } }
      remove { lock (this) { cc -= value; } }
    }

    public event IQMessaging.ReceiveSetAttributesHandler ReceiveSetAttributes
    {
      add { lock (this) { cd += value; } }
      remove { lock (this) { cd -= value; } }
    }

    /// <summary>
    /// Uses ce. The next two events use cf and cg.
    /// </summary>
    public event IQMessaging.ReceiveMultiSvSubscribeHandler ReceiveMultiSvSubscribe
    {
      add { lock (this) { ce += value; } }
      remove { lock (this) { ce -= value; } }
    }

    public event IQMessaging.ReceiveMultiSvSubscribeStringHandler ReceiveMultiSvSubscribeString
    {
      add { lock (this) { cf += value; } }
      remove { lock (this) { cf -= value; } }
    }

    public event IQMessaging.ReceiveMultiSvSubscribePercentHandler ReceiveMultiSvSubscribePercent
    {
      add { lock (this) { cg += value; } }
      remove { lock (this) { cg -= value; } }
    }

    public event IQMessaging.ReceiveMultiSvUnsubscribeHandler ReceiveMultiSvUnsubscribe
    {
      add { lock (this) { ch += value; } }
      remove { lock (this) { ch -= value; } }
    }

    /// <summary>
    /// Uses cj.
    /// </summary>
    public event IQMessaging.ReceiveSvSubscribeAllHandler ReceiveSvSubscribeAll
    {
      add { lock (this) { cj += value; } }
      remove { lock (this) { cj -= value; } }
    }

    public event IQMessaging.ReceiveSvUnsubscribeAllHandler ReceiveSvUnsubscribeAll
    {
      add { lock (this) { ck += value; } }
      remove { lock (this) { ck -= value; } }
    }

    /// <summary>
    /// Uses cl, and the following event uses cm.
    /// </summary>
    public event IQMessaging.ReceiveSubscribeEventLogHandler ReceiveSubscribeEventLog
    {
      add { lock (this) { cl += value; } }
      remove { lock (this) { cl -= value; } }
    }

    public event IQMessaging.ReceiveEventLogSubscriptionDataHandler ReceiveEventLogSubscriptionData
    {
      add { lock (this) { cm += value; } }
      remove { lock (this) { cm -= value; } }
    }

    /// <summary>
    /// Uses cn. The next two events use co and cp.
    /// </summary>
    public event IQMessaging.ReceiveCreateVDHandler ReceiveCreateVD
    {
      add { lock (this) { cn += value; } }
      remove { lock (this) { cn -= value; } }
    }

    public event IQMessaging.ReceiveEndCreateVDHandler ReceiveEndCreateVD
    {
      add { lock (this) { co += value; } }
      remove { lock (this) { co -= value; } }
    }

    public event IQMessaging.ReceiveDescribeVDHandler ReceiveDescribeVD
    {
      add { lock (this) { cp += value; } }
      remove { lock (this) { cp -= value; } }
    }

    /// <summary>
    /// The last event here follows the same pattern. Its add and remove lock the instance and
    /// change cq.
    /// </summary>
    public event IQMessaging.ReceiveGetVdListHandler ReceiveGetVdList
    {
      add { lock (this) { cq += value; } }
      remove { lock (this) { cq -= value; } }
    }
  }
}
