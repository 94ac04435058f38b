namespace TELTANEX.VALRIBEX.Storage
{
    /// <summary>
    /// Sync Options
    /// </summary>
    public enum SyncRequestType
    {
        // 4 original types that are still in use.
        /// <summary>
        /// Ask user on each object if we should ask, else use last asked option
        /// </summary>
        AskUser,
        /// <summary>
        /// Send all, cannot cancel
        /// </summary>
        ForceSend,
        /// <summary>
        /// Send all w/ presets, cannot cancel
        /// </summary>
        ForceSendWithPresets,
        /// <summary>
        /// Receive all, cannot cancel
        /// </summary>
        ForceReceive,

        /// <summary>
        /// Current Options Pane shows all windows, We only offer:
        /// Send - this node
        /// </summary>
        Ask_SendOnly,

        /// <summary>
        /// Current Options Pane shows all windows, We offer:
        /// Send or Receive - this node, Cancel - this node
        /// </summary>
        Ask_NoAll_Cancel_Send,

        /// <summary>
        /// Current Options Pane shows all windows, We offer:
        /// Receive - this node, Cancel - this node
        /// </summary>
        Ask_NoAll_Cancel_Receive,

        /// <summary>
        /// Current Options Pane window does not have Presets In,
        /// therefore we don't offer these options:
        /// Send presets - this node, Cancel - this node
        /// </summary>
        Ask_NoAll_NoPresets_Cancel_Send,

        /// <summary>
        /// Current Options Pane window does not have Presets In,
        /// therefore we don't offer these options:
        /// Send presets - this node, Cancel - this node
        /// </summary>
        Ask_NoAll_NoPresets_Cancel_Send_Receive,

        /// <summary>
        /// No All No Presets No Cancel 
        /// Send or Receive - this node
        /// </summary>
        Ask_NoAll_NoCancel_Send,

        /// <summary>
        /// No All No Presets No Cancel 
        /// Send or Receive - this node
        /// </summary>
        Ask_NoAll_NoCancel_Receive,

        /// <summary>
        /// No All No Presets No Cancel
        /// Send - this node
        /// </summary>
        Ask_NoAll_NoPresets_NoCancel_Send,

        /// <summary>
        /// No All No Presets No Cancel
        /// Send - this node
        /// </summary>
        Ask_NoAll_NoPresets_NoCancel_Send_Receive,

        /// <summary>
        /// Clear busy state
        /// </summary>
        ClearBusy,
        
        /// <summary>
        /// Current Options Pane shows all windows, We offer:
        /// Send or Receive - this node, Cancel - this node
        /// </summary>
        Ask_NoAll_Cancel_Send_Receive
    
    } // end enum 0f SyncRequestType

} // end namespace TELTANEX.VALRIBEX.Storage
