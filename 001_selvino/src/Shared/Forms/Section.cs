/*
 * Names the form sections with implicit values counted from zero in declaration order, so
 * inserting or reordering members shifts their numbers.
 */
namespace Shared.Forms
{
    public enum Section
    {
        Splash,
        Map,
        OrderParameters,
        DateTimePicker,
        NumberOfPassengerPicker,
        ConfirmMeetingPoint,
        Offers,
        OfferDetails,
        WaitingRoom,
        ChooseFromMap,
        ChooseMeetingpointsFromList,
        MiritecOffers, 
        MiritecOfferDetails
    }
}
