/*
 * Defines a scheduled event that holds actions, runs them through PerformActions and stores itself
 * as XML. The event carries subject, recurrence, start time, enabled flag and validity state. A
 * second contract lets a device keep such events in a Guid-keyed dictionary, add, update, find and
 * remove them by id, and answer capability queries.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace TELTANEX.VALRIBEX.Storage.Interfaces
{
    /// <summary>
    /// A scheduled event holding one or more actions
    /// </summary>
    public interface IScheduledEvent
    {
        void ToXml(XmlTextWriter w);
        void FromXml(XmlTextReader r);
        string ToString();
        void Add(IAction action);
        void PerformActions();
        void BringEventUpToDate();

        string Subject { get; set; }
        string Description { get; set; }
        Guid Id { get; set; }
        string Recurrence { get; set; }
        string Actions { get; set; }
        bool Enabled { get; set; }
        bool IsRecurring { get; set; }
        DateTime StartDateTime { get; set; }
        bool IsValid { get; }
        string ErrorString { get; }
        bool IsChanged { get; }
    }

    /// <summary>
    /// Implemented by devices that hold scheduled events
    /// </summary>
    public interface IScheduledDeviceInterface
    {
        void AddEvent(IScheduledEvent saEvent);
        void UpdateEvent(IScheduledEvent saEvent);
        IScheduledEvent FindEvent(Guid eventId);
        /// <summary>
        /// Keys are Guids like IScheduledEvent.Id; the setter lets a caller replace the whole
        /// dictionary at once.
        /// </summary>
        Dictionary<Guid, IScheduledEvent> EventList { get; set; }
        void RemoveEvent(Guid eventId);
        ushort DeviceAddress { get; }
        RecurrenceCapability GetRecurrenceCapabilities(RecurrenceCapability inCapabilites);
        DeviceActionCapability GetScheduledActionCapabilities(DeviceActionCapability inCapabilities);
    }
}
