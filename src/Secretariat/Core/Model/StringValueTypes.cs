/*
 * Value subtypes for String data, covering lists, pick lists, file and image locations, URLs,
 * read-only text and other entry styles.
 */
namespace Secretariat.Core.Model
{
    public enum StringValueTypes
    {
        Default,
        List,
        ImageAssetLocation,
        ImageAssetList,
        FileLocation,
        PickList,
        MultiSelectPickList,
        MultilineText,
        Url,
        ReadonlyText,
        Combobox,
        Checkboxes,
    }
}
