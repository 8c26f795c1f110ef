/*
 * Lists what a driver does with a passenger, with Unknown as the zero default.
 */
namespace Shared.Forms.Models
{
	public enum DriverAction
	{
        Unknown = 0,
		PickPassengerUp = 1,
		DropPassengerOff = 2
	}
}
