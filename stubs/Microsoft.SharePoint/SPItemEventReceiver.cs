// Stand-in for SharePoint's item event receiver base and the properties that SharePoint fills for
// an event (see SPSite.cs); the event host in stubs/EventHost plays SharePoint's part.
using System;
using System.Collections;

namespace Microsoft.SharePoint
{
    public class SPItemEventReceiver
    {
        // The stand-in raises events only for the event host's own actions, never for object
        // model writes, so nothing but the receiver itself reads this.
        protected bool EventFiringEnabled = true;

        public virtual void ItemAdding(SPItemEventProperties properties)
        {
        }

        public virtual void ItemAdded(SPItemEventProperties properties)
        {
        }

        public virtual void ItemUpdating(SPItemEventProperties properties)
        {
        }

        public virtual void ItemUpdated(SPItemEventProperties properties)
        {
        }

        protected void DisableEventFiring()
        {
            EventFiringEnabled = false;
        }

        protected void EnableEventFiring()
        {
            EventFiringEnabled = true;
        }
    }

    public class SPItemEventProperties
    {
        public SPItemEventProperties()
        {
            AfterProperties = new SPItemEventDataCollection();
            BeforeProperties = new SPItemEventDataCollection();
        }

        public string ReceiverData { get; set; }
        public string ListTitle { get; set; }
        public Guid ListId { get; set; }
        public Guid SiteId { get; set; }
        public string WebUrl { get; set; }
        public string AfterUrl { get; set; }
        public SPItemEventDataCollection AfterProperties { get; private set; }
        public SPItemEventDataCollection BeforeProperties { get; private set; }
        public SPListItem ListItem { get; set; }

        public SPWeb OpenWeb()
        {
            return new SPSite(WebUrl).OpenWeb();
        }
    }

    // Field values of an event keyed by internal name; a missing one is null.
    public class SPItemEventDataCollection : IEnumerable
    {
        private Hashtable values = new Hashtable();

        public object this[string fieldName]
        {
            get { return values[fieldName]; }
            set { values[fieldName] = value; }
        }

        public IEnumerator GetEnumerator()
        {
            return values.GetEnumerator();
        }
    }
}
