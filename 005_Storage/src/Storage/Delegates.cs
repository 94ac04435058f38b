/*
 * Declares the delegate types used as event and callback signatures for node addresses and names,
 * node collections, detection and online state, state variable changes, venue and session loading,
 * presets and help. Every delegate returns void except SvValueTransformHandler, which returns the
 * transformed value as an object.
 */
using System;
using TELTANEX.VALRIBEX.TeltaNexApp;
using TELTANEX.VALRIBEX.Networking;

namespace TELTANEX.VALRIBEX.Storage
{
    public delegate void NameChangedHandler(ushort nodeAddress, string name);

    public delegate void NetworkStateChangedDelegate(bool on);

    /// <summary>
    /// Has the same old and new address parameters as NodeAddressChangingHandler, so one method
    /// fits both, but the two delegate types do not convert to each other.
    /// </summary>
    public delegate void NodeAddressChangedHandler(ushort nodeAddressOld, ushort nodeAddressNew);

    public delegate void NodeAddressChangingHandler(ushort nodeAddressOld, ushort nodeAddressNew);

    public delegate void NodeChangedCollectionDelegate(IVenueElementKey key, string oldName, string newName);

    public delegate void NodeCollectionAddRemoveDelegate(string pathName);

    public delegate void NodeCollectionChangedDelegate(string pathName);

    public delegate void NodeCollectionNameChangedDelegate(string oldPathName, string newPathName);

    public delegate void NodeDetectedHandler(DetectedNode node);

    public delegate void NodeEventDelegate(Node n);

    public delegate void NodeInitCallback(ushort address, bool online, IQMessaging msg);

    public delegate void NodeNameChangedDelegate(ushort nodeAddress, string oldName, string newName);

    public delegate void NodeOnlineOfflineHandler(OnlineNode node);

    public delegate void NodesClearedEventDelegate();

    /// <summary>
    /// The ulong type parameter matches the underlying type of eObjectChangeType and
    /// eNodeManagerChangeType, so members of either enum cast to it without loss.
    /// </summary>
    public delegate void ObjectChangeHandler(object Sender, Object o, ulong type);

    public delegate void OnlineDelegate(object sender, EventArgs e);

    public delegate void RecallPanelPreset(PanelPreset preset);

    public delegate void SessionChangedEvent();

    public delegate void ShowHelpDelegate(string nameSpace, string link);

    public delegate void SvAttachHandler(object Sender, StateVariable sv, int count);

    public delegate void SvChangeHandler(object Sender, StateVariable sv, eSvChangeType type);

    public delegate object SvValueTransformHandler(object Value, StateVariable sv);

    public delegate void VenueLoadedHandler();

    public delegate void VenueRecallRemovedDelegate(ushort presetNumber);

    public delegate void VoidFunctionDelegate();
}
