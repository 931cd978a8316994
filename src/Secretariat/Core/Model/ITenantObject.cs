namespace Secretariat.Core.Model
{
    /// <summary>
    /// Implemented by classes that require a reference to their containing tenant.
    /// </summary>
    public interface ITenantObject : IDataObject
    {
        /// <summary>
        /// The tenant that owns this object.
        /// </summary>
        string TenantId { get; set; }
    }
}
