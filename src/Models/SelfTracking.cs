// Self-tracking entity plumbing that the entity classes and PicupEntities call.

namespace PicApp1.Models
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Data.Entity.Core.Metadata.Edm;
    using System.Data.Entity.Core.Objects;
    using System.Data.Entity.Core.Objects.DataClasses;
    using System.Linq;
    using System.Runtime.Serialization;

    /// <summary>
    /// The contract that StartTracking, MarkAsUnchanged and StoreReferenceKeyValues work through.
    /// Each entity exposes its own tracker.
    /// </summary>
    public interface IObjectWithChangeTracker
    {
        ObjectChangeTracker ChangeTracker { get; }
    }

    /// <summary>
    /// Each state is its own bit. The code here always sets a single one.
    /// </summary>
    [Flags]
    public enum ObjectState
    {
        Unchanged = 0x1,
        Added = 0x2,
        Modified = 0x4,
        Deleted = 0x8
    }

    /// <summary>
    /// Raised by the State setter before the field changes. Handlers can still read the old State
    /// from the tracker and the coming one from NewState.
    /// </summary>
    public class ObjectStateChangingEventArgs : EventArgs
    {
        public ObjectState NewState { get; set; }
    }

    public class TrackableCollection<T> : ObservableCollection<T>
    {
        // Removes the items one by one, so that the fixup handlers see each removal.
        protected override void ClearItems()
        {
            // Removes from a copy of the items, since removing from the collection while
            // enumerating it would throw.
            new List<T>(this).ForEach(t => Remove(t));
        }
    }

    /// <summary>
    /// With IsReference, a tracker reached twice in a serialized graph is written once and read
    /// back as one instance.
    /// </summary>
    [DataContract(IsReference = true)]
    public class ObjectChangeTracker
    {
        /// <summary>
        /// New trackers start as Added and stay so until MarkAsUnchanged or a tracked State write.
        /// A deserialized one keeps the sent State.
        /// </summary>
        private ObjectState _objectState = ObjectState.Added;
        /// <summary>
        /// False by default. While off, State writes are ignored and nothing is recorded.
        /// </summary>
        private bool _changeTrackingEnabled;
        /// <summary>
        /// True only between OnDeserializing and OnDeserialized, so the serializer can set State
        /// even when the sent ChangeTrackingEnabled is false.
        /// </summary>
        private bool _isDeserializing;
        private Dictionary<string, object> _originalValues = new Dictionary<string, object>();
        private Dictionary<string, object> _extendedProperties = new Dictionary<string, object>();
        /// <summary>
        /// For each collection property name, the objects added and removed since tracking was
        /// turned on.
        /// </summary>
        private Dictionary<string, List<object>> _addedToCollections = new Dictionary<string, List<object>>();
        private Dictionary<string, List<object>> _removedFromCollections = new Dictionary<string, List<object>>();

        public event EventHandler<ObjectStateChangingEventArgs> ObjectStateChanging;

        [DataMember]
        public bool ChangeTrackingEnabled
        {
            get { return _changeTrackingEnabled; }
            set { _changeTrackingEnabled = value; }
        }

        [DataMember]
        public ObjectState State
        {
            get { return _objectState; }
            set
            {
                // Outside deserialization a write with tracking off is dropped silently. Setting
                // Deleted before StartTracking leaves the state Added.
                if (_isDeserializing || _changeTrackingEnabled)
                {
                    if (ObjectStateChanging != null)
                    {
                        // Raised on every accepted write, even when the value equals the current
                        // state.
                        ObjectStateChanging(this, new ObjectStateChangingEventArgs { NewState = value });
                    }
                    _objectState = value;
                }
            }
        }

        [DataMember]
        public Dictionary<string, object> OriginalValues
        {
            get { return _originalValues; }
        }

        // Key values of independent associations, kept by StoreReferenceKeyValues.
        [DataMember]
        public Dictionary<string, object> ExtendedProperties
        {
            get { return _extendedProperties; }
        }

        // The serializer runs no field initializers, so the collections are made here, and the sent State is kept.
        [OnDeserializing]
        private void OnDeserializing(StreamingContext context)
        {
            _isDeserializing = true;
            _originalValues = new Dictionary<string, object>();
            _extendedProperties = new Dictionary<string, object>();
            _addedToCollections = new Dictionary<string, List<object>>();
            _removedFromCollections = new Dictionary<string, List<object>>();
        }

        [OnDeserialized]
        private void OnDeserialized(StreamingContext context)
        {
            // From here on, State writes again depend on ChangeTrackingEnabled.
            _isDeserializing = false;
        }

        public void RecordOriginalValue(string propertyName, object value)
        {
            // Only the first value per property is kept. After Name changes from "a" to "b" to
            // "c", the entry stays "a". Added entities have no original row, so nothing is kept
            // for them.
            if (_changeTrackingEnabled && _objectState != ObjectState.Added && !_originalValues.ContainsKey(propertyName))
            {
                _originalValues[propertyName] = value;
            }
        }

        public void RecordAdditionToCollectionProperties(string propertyName, object value)
        {
            Record(propertyName, value, _addedToCollections, _removedFromCollections);
        }

        public void RecordRemovalFromCollectionProperties(string propertyName, object value)
        {
            Record(propertyName, value, _removedFromCollections, _addedToCollections);
        }

        // An addition cancels an earlier removal of the same object, and the other way round.
        private void Record(string propertyName, object value, Dictionary<string, List<object>> into, Dictionary<string, List<object>> undo)
        {
            if (!_changeTrackingEnabled)
            {
                return;
            }
            List<object> list;
            // An earlier opposite record is taken out instead of recording this one. Adding X and
            // then removing it leaves neither list holding X. List.Remove takes out only the first
            // match.
            if (undo.TryGetValue(propertyName, out list) && list.Remove(value))
            {
                return;
            }
            if (!into.TryGetValue(propertyName, out list))
            {
                // Each property's list is made on first use.
                into[propertyName] = list = new List<object>();
            }
            list.Add(value);
        }
    }

    public static class ObjectWithChangeTrackerExtensions
    {
        /// <summary>
        /// Only turns tracking on. The state stays as it is, Added for a new entity.
        /// </summary>
        public static T StartTracking<T>(this T trackingItem) where T : IObjectWithChangeTracker
        {
            trackingItem.ChangeTracker.ChangeTrackingEnabled = true;
            return trackingItem;
        }

        public static T MarkAsUnchanged<T>(this T trackingItem) where T : IObjectWithChangeTracker
        {
            // Tracking has to be on first, because the State setter ignores writes while it is
            // off.
            trackingItem.ChangeTracker.ChangeTrackingEnabled = true;
            trackingItem.ChangeTracker.State = ObjectState.Unchanged;
            return trackingItem;
        }

        // Keeps the keys of the entity's independent (non foreign key) references, which the entity itself cannot hold.
        public static void StoreReferenceKeyValues(this ObjectContext context, IObjectWithChangeTracker entity)
        {
            ObjectStateEntry entry;
            // Entities that the context does not track are left as they are.
            if (!context.ObjectStateManager.TryGetObjectStateEntry(entity, out entry))
            {
                return;
            }
            foreach (var reference in entry.RelationshipManager.GetAllRelatedEnds().OfType<EntityReference>())
            {
                // Skips references that point at nothing and those whose association has a foreign
                // key. The key is stored under the relationship name, so a later call overwrites
                // it.
                if (reference.EntityKey != null && !((AssociationType)reference.RelationshipSet.ElementType).IsForeignKey)
                {
                    entity.ChangeTracker.ExtendedProperties[reference.RelationshipName] = reference.EntityKey;
                }
            }
        }
    }
}
