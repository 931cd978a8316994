namespace Secretariat.Core.Model
{
    /// <summary>
    /// Describes how the `TraitData` associated with the containing `FormTrait` is to be entered, i.e. the user or a device
    /// </summary>
    public enum TraitDatasource
    { 
        /// <summary>
        /// Who supplies the value: the user or the ultrasound probe.
        /// </summary>
        User,
        ZenbeviaUltrasound
    }
}
