using System;
using Torvozo.PresentationLayer;

namespace Torvozo.Application
{
    /// <summary>
    /// Base of the objects an object pad shows: keeps whether a change waits to be saved.
    /// </summary>
    public abstract class StorableObject : IStorableObject, ICloneable
    {
        private bool _isSaveRequired;

        public event EventHandler SaveRequired;

        public abstract object UniqueId { get; }

        public bool IsSaveRequired
        {
            get { return _isSaveRequired; }
        }

        /// <summary>
        /// Reloads the object from its store; the base clears the pending-save flag.
        /// </summary>
        public virtual void Retrieve()
        {
            _isSaveRequired = false;
        }

        public virtual object Clone()
        {
            StorableObject clone = (StorableObject)MemberwiseClone();
            clone.SaveRequired = null;
            return clone;
        }

        protected virtual void OnSaveRequired(EventArgs e)
        {
            _isSaveRequired = true;
            EventHandler handler = SaveRequired;
            if (handler != null)
            {
                handler(this, e);
            }
        }
    }
}
