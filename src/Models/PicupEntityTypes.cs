// The entities of the Picup model beside Pic, written the way PicupTypes.cs writes Pic.

namespace PicApp1.Models
{
    using System;
    using System.Collections.Specialized;
    using System.Runtime.Serialization;

    /// <summary>
    /// Serialized with IsReference so that an Event and the Pics that point back to it are written
    /// as shared references instead of nesting without end. KnownType lets the Pic type appear in
    /// the graph. The key and scalar setters mark the tracker Modified, and the Pics collection
    /// keeps each Pic's Event in step through FixupPics.
    /// </summary>
    [DataContractAttribute(IsReference = true)]
    [KnownTypeAttribute(typeof(Pic))]
    public class Event : IObjectWithChangeTracker
    {
        #region Primitive Properties

        [DataMemberAttribute()]
        public int EventId
        {
            get { return _eventId; }
            set
            {
                if (_eventId != value)
                {
                    // The key can change only while the entity is untracked or Added. An event
                    // loaded with tracking on (Unchanged) whose EventId 3 is set to 4 throws here
                    // before the field is touched, so the stored key stays 3.
                    if (ChangeTracker.ChangeTrackingEnabled && ChangeTracker.State != ObjectState.Added)
                    {
                        throw new InvalidOperationException("The property 'EventId' is part of the object's key and cannot be changed. Changes to key properties can only be made when the object is not being tracked or is in the Added state.");
                    }
                    _eventId = value;
                    // Setting the key on an Added event leaves it Added, because OnPropertyChanged
                    // never moves Added to Modified.
                    OnPropertyChanged("EventId");
                }
            }
        }
        private int _eventId;

        [DataMemberAttribute()]
        public string EventName
        {
            get { return _eventName; }
            // Strings compare by value here, so reassigning an equal name neither calls
            // OnPropertyChanged nor moves the event to Modified.
            set { if (_eventName != value) { _eventName = value; OnPropertyChanged("EventName"); } }
        }
        private string _eventName;

        [DataMemberAttribute()]
        public DateTime StartDate
        {
            get { return _startDate; }
            set { if (_startDate != value) { _startDate = value; OnPropertyChanged("StartDate"); } }
        }
        private DateTime _startDate;

        [DataMemberAttribute()]
        public DateTime EndDate
        {
            get { return _endDate; }
            set { if (_endDate != value) { _endDate = value; OnPropertyChanged("EndDate"); } }
        }
        private DateTime _endDate;

        [DataMemberAttribute()]
        public long OwnerId
        {
            get { return _ownerId; }
            // OwnerId has no key guard, so it may change on a tracked event; the change only marks
            // the event Modified.
            set { if (_ownerId != value) { _ownerId = value; OnPropertyChanged("OwnerId"); } }
        }
        private long _ownerId;

        [DataMemberAttribute()]
        public string tempOwnerId
        {
            get { return _tempOwnerId; }
            set { if (_tempOwnerId != value) { _tempOwnerId = value; OnPropertyChanged("tempOwnerId"); } }
        }
        private string _tempOwnerId;

        [DataMemberAttribute()]
        public int LocationId_FK
        {
            get { return _locationId_FK; }
            // Event has no Location navigation property, so changing this number fixes up no other
            // object.
            set { if (_locationId_FK != value) { _locationId_FK = value; OnPropertyChanged("LocationId_FK"); } }
        }
        private int _locationId_FK;

        #endregion

        #region Navigation Properties

        [DataMemberAttribute()]
        public TrackableCollection<Pic> Pics
        {
            get
            {
                // The collection is created on first read and hooked to FixupPics at once. Pics
                // therefore never returns null, and even the first Add through it sets that Pic's
                // Event.
                if (_pics == null)
                {
                    _pics = new TrackableCollection<Pic>();
                    _pics.CollectionChanged += FixupPics;
                }
                return _pics;
            }
            set
            {
                if (!ReferenceEquals(_pics, value))
                {
                    // The whole collection can only be replaced while tracking is off. With
                    // tracking on, changes have to go item by item through the collection, so that
                    // FixupPics can record them.
                    if (ChangeTracker.ChangeTrackingEnabled)
                    {
                        throw new InvalidOperationException("Cannot set the FixupChangeTrackingCollection when ChangeTracking is enabled");
                    }
                    // The old collection is unhooked, so later edits to it no longer set their
                    // Pics' Event to this event. Assigning null leaves _pics null, and the next
                    // read of Pics creates a fresh empty collection.
                    if (_pics != null)
                    {
                        _pics.CollectionChanged -= FixupPics;
                    }
                    _pics = value;
                    if (_pics != null)
                    {
                        _pics.CollectionChanged += FixupPics;
                    }
                }
            }
        }
        private TrackableCollection<Pic> _pics;

        #endregion

        #region ChangeTracking

        /// <summary>
        /// propertyName is not used; only the state is updated. Added stays Added and Deleted stays
        /// Deleted, so an edit never turns a pending insert or delete into an update. Unchanged and
        /// Modified both become Modified.
        /// </summary>
        protected virtual void OnPropertyChanged(String propertyName)
        {
            if (ChangeTracker.State != ObjectState.Added && ChangeTracker.State != ObjectState.Deleted)
            {
                ChangeTracker.State = ObjectState.Modified;
            }
        }

        [DataMemberAttribute()]
        public ObjectChangeTracker ChangeTracker
        {
            // The tracker is created on first read, so the getter never returns null, even after
            // null was assigned.
            get { return _changeTracker ?? (_changeTracker = new ObjectChangeTracker()); }
            set { _changeTracker = value; }
        }
        private ObjectChangeTracker _changeTracker;

        #endregion

        #region Association Fixup

        /// <summary>
        /// Keeps both ends of the Event–Pic link in step when the Pics collection changes, and
        /// reports each change to the tracker while tracking is on.
        /// </summary>
        private void FixupPics(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.NewItems != null)
            {
                foreach (Pic item in e.NewItems)
                {
                    // Each added Pic is pointed back at this event. With tracking on, a Pic that
                    // is not yet tracked starts tracking so that its own changes are recorded too,
                    // and the addition is recorded under the "Pics" property.
                    item.Event = this;
                    if (ChangeTracker.ChangeTrackingEnabled)
                    {
                        if (!item.ChangeTracker.ChangeTrackingEnabled)
                        {
                            item.StartTracking();
                        }
                        ChangeTracker.RecordAdditionToCollectionProperties("Pics", item);
                    }
                }
            }

            if (e.OldItems != null)
            {
                foreach (Pic item in e.OldItems)
                {
                    // A removed Pic is detached only if it still points at this event. A Pic that
                    // was already moved to another event keeps that new link.
                    if (ReferenceEquals(item.Event, this))
                    {
                        item.Event = null;
                    }
                    if (ChangeTracker.ChangeTrackingEnabled)
                    {
                        ChangeTracker.RecordRemovalFromCollectionProperties("Pics", item);
                    }
                }
            }
        }

        #endregion
    }

    /// <summary>
    /// Location has no navigation properties; Event refers to it only through the number in
    /// LocationId_FK.
    /// </summary>
    [DataContractAttribute(IsReference = true)]
    public class Location : IObjectWithChangeTracker
    {
        [DataMemberAttribute()]
        public int LocationId
        {
            get { return _locationId; }
            set
            {
                if (_locationId != value)
                {
                    if (ChangeTracker.ChangeTrackingEnabled && ChangeTracker.State != ObjectState.Added)
                    {
                        throw new InvalidOperationException("The property 'LocationId' is part of the object's key and cannot be changed. Changes to key properties can only be made when the object is not being tracked or is in the Added state.");
                    }
                    _locationId = value;
                    OnPropertyChanged("LocationId");
                }
            }
        }
        private int _locationId;

        [DataMemberAttribute()]
        public string LocationName
        {
            get { return _locationName; }
            set { if (_locationName != value) { _locationName = value; OnPropertyChanged("LocationName"); } }
        }
        private string _locationName;

        [DataMemberAttribute()]
        public byte[] GpsLocation_Bin
        {
            get { return _gpsLocation_Bin; }
            // For the byte array the inequality compares references. Assigning a new array with
            // the same bytes still marks the location Modified. Changing bytes inside the current
            // array passes through no setter and marks nothing.
            set { if (_gpsLocation_Bin != value) { _gpsLocation_Bin = value; OnPropertyChanged("GpsLocation_Bin"); } }
        }
        private byte[] _gpsLocation_Bin;

        protected virtual void OnPropertyChanged(String propertyName)
        {
            if (ChangeTracker.State != ObjectState.Added && ChangeTracker.State != ObjectState.Deleted)
            {
                ChangeTracker.State = ObjectState.Modified;
            }
        }

        [DataMemberAttribute()]
        public ObjectChangeTracker ChangeTracker
        {
            get { return _changeTracker ?? (_changeTracker = new ObjectChangeTracker()); }
            set { _changeTracker = value; }
        }
        private ObjectChangeTracker _changeTracker;
    }

    [DataContractAttribute(IsReference = true)]
    public class User : IObjectWithChangeTracker
    {
        [DataMemberAttribute()]
        public string FacebookId
        {
            get { return _facebookId; }
            set
            {
                // Users are keyed by FacebookId, a string, so this guard compares strings by
                // value. UserId below is an ordinary property that can change while the user is
                // tracked.
                if (_facebookId != value)
                {
                    if (ChangeTracker.ChangeTrackingEnabled && ChangeTracker.State != ObjectState.Added)
                    {
                        throw new InvalidOperationException("The property 'FacebookId' is part of the object's key and cannot be changed. Changes to key properties can only be made when the object is not being tracked or is in the Added state.");
                    }
                    _facebookId = value;
                    OnPropertyChanged("FacebookId");
                }
            }
        }
        private string _facebookId;

        [DataMemberAttribute()]
        public string UserId
        {
            get { return _userId; }
            set { if (_userId != value) { _userId = value; OnPropertyChanged("UserId"); } }
        }
        private string _userId;

        protected virtual void OnPropertyChanged(String propertyName)
        {
            if (ChangeTracker.State != ObjectState.Added && ChangeTracker.State != ObjectState.Deleted)
            {
                ChangeTracker.State = ObjectState.Modified;
            }
        }

        [DataMemberAttribute()]
        public ObjectChangeTracker ChangeTracker
        {
            get { return _changeTracker ?? (_changeTracker = new ObjectChangeTracker()); }
            set { _changeTracker = value; }
        }
        private ObjectChangeTracker _changeTracker;
    }

    [DataContractAttribute(IsReference = true)]
    [KnownTypeAttribute(typeof(Pic))]
    public class Comment : IObjectWithChangeTracker
    {
        [DataMemberAttribute()]
        public int CommentId
        {
            get { return _commentId; }
            set
            {
                if (_commentId != value)
                {
                    if (ChangeTracker.ChangeTrackingEnabled && ChangeTracker.State != ObjectState.Added)
                    {
                        throw new InvalidOperationException("The property 'CommentId' is part of the object's key and cannot be changed. Changes to key properties can only be made when the object is not being tracked or is in the Added state.");
                    }
                    _commentId = value;
                    OnPropertyChanged("CommentId");
                }
            }
        }
        private int _commentId;

        [DataMemberAttribute()]
        public int PicId_FK
        {
            get { return _picId_FK; }
            set
            {
                if (_picId_FK != value)
                {
                    // The old number is recorded as the original value before it is overwritten.
                    // If a Pic with a different id is attached, it is dropped first. Example: with
                    // Pic 5 attached, setting PicId_FK to 7 records 5, then sets Pic to null
                    // (FixupPic removes this comment from Pic 5's Comments), then stores 7.
                    ChangeTracker.RecordOriginalValue("PicId_FK", _picId_FK);
                    if (this.Pic != null && this.Pic.PicId != value)
                    {
                        this.Pic = null;
                    }
                    _picId_FK = value;
                    OnPropertyChanged("PicId_FK");
                }
            }
        }
        private int _picId_FK;

        [DataMemberAttribute()]
        public Pic Pic
        {
            get { return _pic; }
            set
            {
                if (!ReferenceEquals(_pic, value))
                {
                    // The previous Pic is kept so that FixupPic can take this comment out of its
                    // Comments. _pic is written first, so inside FixupPic the Pic property already
                    // gives the new picture.
                    var previousValue = _pic;
                    _pic = value;
                    FixupPic(previousValue);
                }
            }
        }
        private Pic _pic;

        protected virtual void OnPropertyChanged(String propertyName)
        {
            if (ChangeTracker.State != ObjectState.Added && ChangeTracker.State != ObjectState.Deleted)
            {
                ChangeTracker.State = ObjectState.Modified;
            }
        }

        [DataMemberAttribute()]
        public ObjectChangeTracker ChangeTracker
        {
            get { return _changeTracker ?? (_changeTracker = new ObjectChangeTracker()); }
            set { _changeTracker = value; }
        }
        private ObjectChangeTracker _changeTracker;

        // A comment goes with its picture: when the picture is deleted, so is the comment.
        internal void HandleCascadeDelete(object sender, ObjectStateChangingEventArgs e)
        {
            // Only a change into Deleted has an effect. The sender is not used, and a picture
            // leaving Deleted does not bring the comment back.
            if (e.NewState == ObjectState.Deleted)
            {
                ChangeTracker.State = ObjectState.Deleted;
            }
        }

        private void FixupPic(Pic previousValue)
        {
            // Contains guards both steps, so the comment is never removed twice from the old
            // picture nor listed twice in the new one.
            if (previousValue != null && previousValue.Comments.Contains(this))
            {
                previousValue.Comments.Remove(this);
            }

            if (Pic != null)
            {
                if (!Pic.Comments.Contains(this))
                {
                    Pic.Comments.Add(this);
                }
                // This assignment goes through the PicId_FK setter. Because _pic already holds the
                // new picture, its id matches and the picture is not cleared again; the old number
                // is recorded as the original. When Pic becomes null, PicId_FK keeps its last
                // value.
                PicId_FK = Pic.PicId;
            }
            if (ChangeTracker.ChangeTrackingEnabled)
            {
                // With tracking on, the previous picture is recorded as the original value of Pic,
                // and a new picture that is not yet tracked starts tracking.
                ChangeTracker.RecordOriginalValue("Pic", previousValue);
                if (Pic != null && !Pic.ChangeTracker.ChangeTrackingEnabled)
                {
                    Pic.StartTracking();
                }
            }
        }
    }

    /// <summary>
    /// A row that the function import GetEventsInRadius returns.
    /// </summary>
    public class EventsInRadius
    {
        /// <summary>
        /// EventsInRadius has no change tracker and no data-contract attributes; it only carries
        /// the EventId and EventName of each row.
        /// </summary>
        public int EventId { get; set; }
        public string EventName { get; set; }
    }
}
