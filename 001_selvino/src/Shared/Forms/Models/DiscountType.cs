/*
 * Says whether a discount is a percentage or a fixed amount; Percentage is the default.
 */
namespace Shared.Forms.Models
{
	public enum DiscountType
	{
		Percentage = 0,
		Amount = 1
	}
}
