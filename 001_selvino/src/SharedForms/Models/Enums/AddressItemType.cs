/*
 * Lists address entry kinds, from street addresses and saved places to map choice and skip.
 */
namespace SharedForms.Models.Enums
{
    public enum AddressItemType
    {
        None, StreetAddress, Home, Work, ChooseFromMap, Skip, Recent, POI
    }
}
