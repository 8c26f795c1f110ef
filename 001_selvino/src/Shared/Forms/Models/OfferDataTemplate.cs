/*
 * Names the four display templates for offer data rows, from Active to NorviRia.
 */
namespace Shared.Forms.Models
{
    public enum OfferDataTemplate
    {
        Active, Disabled, Header, NorviRia
    }
}
