using System;

namespace Secretariat.Core.Model
{
    ///
    /// Implemented by data model objects that can be saved over the
    /// Mobile data endpoint
    /// 
    public interface IDataObject
    {
        /// <summary>
        /// The unique key that LookupAsync uses.
        /// </summary>
        string Id { get; set; }
        /// <summary>
        /// Local timestamps are nullable, so they can be null until set.
        /// </summary>
        DateTimeOffset? LocalCreated { get; set; }
        DateTimeOffset? LocalUpdated { get; set; }

        /// <summary>
        /// When set, this object references a system-managed data instance. Applies to trait and form objects.
        /// </summary>
        /// <value>The name of the reserved field.</value>
        string ReservedName { get; set; }

        /// <summary>
        /// Prepares a newly created object before it is first saved.
        /// </summary>
        void InitializeNew();
    }
}
