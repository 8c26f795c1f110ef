/*
 * Lists where an address came from, with Unknown as zero and so the default value.
 */
namespace Shared.Forms.Models
{
	public enum AddressSource
	{
		Unknown = 0,
		ReverseGeocode = 1,
		Autocomplete = 2,
		Recent = 3,
		UserProperties = 4
	}
}
