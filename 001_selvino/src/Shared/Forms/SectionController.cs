/*
 * Keeps the root page's navigation history as a stack of Section values and applies each section's
 * side effects to a RootPageViewModel. AddSection pushes through NavigateToStep and then raises
 * SectionAdded. NavigateBack pops the top section, undoes its view-model state, and raises
 * SectionRemoved through RemoveSection, sometimes with a Callback. Reset trims the stack to its
 * bottom entry and restores map and order state. Handlers of the two events make the actual page
 * changes, and a Callback runs only if a handler invokes it.
 */
using System;
using System.Collections;
using selvino.ViewModels;

namespace Shared.Forms
{
    public class SectionController
    {
        /// <summary>
        /// Non-generic stack of boxed Section values; Splash is never pushed, Map leaves itself as
        /// the only entry and Reset trims it down to the bottom entry.
        /// </summary>
        public Stack SectionStack { get; } = new Stack();

        /// <summary>
        /// Raised after the section is already on the stack, so handlers see it as the top entry.
        /// </summary>
        public event EventHandler<SectionEventArgs> SectionAdded;
        /// <summary>
        /// Raised by NavigateBack after the section has been popped; any cleanup Callback travels
        /// in the args.
        /// </summary>
        public event EventHandler<SectionEventArgs> SectionRemoved;

        /// <summary>
        /// e.Context must be set for every section except Splash and OrderParameters, because their
        /// cases in NavigateToStep read or write it.
        /// </summary>
        public void AddSection(SectionEventArgs e)
        {
            NavigateToStep(e.Context, e.Section);
            SectionAdded?.Invoke(this, e);
        }
        /// <summary>
        /// Only raises the event and never touches SectionStack; NavigateBack pops before calling
        /// it.
        /// </summary>
        public void RemoveSection(SectionEventArgs e)
        {
            SectionRemoved?.Invoke(this, e);
        }

        public void NavigateBack(RootPageViewModel context)
        {
            // An empty stack has nothing to go back to, and Pop would otherwise throw
            // InvalidOperationException.
            if (SectionStack.Count == 0) return;

            // Map alone is the root: going back from it keeps the entry and only resets view-model
            // state, because Reset pops nothing when Count is 1.
            if (SectionStack.Count == 1 && (Section)SectionStack.Peek() == Section.Map)
            {
                Reset(context);
                return;
            }

            // The cast assumes only Section values are pushed, which holds for NavigateToStep. A
            // Section with no case below is popped with no cleanup and no event.
            var section = (Section)SectionStack.Pop();
            switch (section)
            {
                // Offers
                case Section.Offers:
                    context.IsNavigateBackVisible = false;
                    // For example, [Map, Offers] becomes [Map]; if a handler runs the Reset
                    // callback, it finds Count 1, pops nothing and only clears state.
                    RemoveSection(new SectionEventArgs { Section = Section.Offers, Callback = (_) => Reset(context) });
                    context.OrderViewModelParameters.NoOfPassengers = 0;
                    break;
                case Section.MiritecOffers:
                    context.IsNavigateBackVisible = false;
                    RemoveSection(new SectionEventArgs
                    {
                        Section = Section.MiritecOffers,
                        Callback = (_) => Reset(context)
                    });
                    break;
                // OfferDetails
                case Section.OfferDetails:
                    // Leaving offer details keeps the offers below it on the stack; the callback
                    // clears the campaign code, car message and note and re-enables code entry.
                    RemoveSection(new SectionEventArgs
                    {
                        Section = Section.OfferDetails,
                        Callback = (_) =>
                        {
                            context.CampaignCode = null;
                            context.MessageToCar = null;
                            context.OrderNote = null;
                            context.SelectedOrderViewModel.OfferViewModel.IsCampaignCodeEntryEnabled = true;
                        }
                    });
                    break;
                case Section.MiritecOfferDetails:
                    RemoveSection(new SectionEventArgs {
                        Section = Section.MiritecOfferDetails,
                    });
                    break;
                // WaitingRoom
                case Section.WaitingRoom:
                    context.IsNavigateBackVisible = false;
                    RemoveSection(new SectionEventArgs
                    {
                        Section = Section.WaitingRoom,
                        Callback = (_) => Reset(context)
                    });
                    break;
                case Section.ConfirmMeetingPoint:
                    context.IsNavigateBackVisible = false;
                    // The from-address is cleared before the event, so handlers already see it
                    // empty.
                    context.ClearFromAddress();
                    RemoveSection(new SectionEventArgs
                    {
                        Section = Section.ConfirmMeetingPoint,
                    });
                    break;
                case Section.Splash:
                case Section.Map:
                case Section.OrderParameters:
                case Section.ChooseFromMap:
                    context.IsNavigateBackVisible = false;
                    RemoveSection(new SectionEventArgs
                    {
                        Section = Section.ChooseFromMap
                    });
                    break;
                case Section.DateTimePicker:
                    context.IsNavigateBackVisible = false;
                    // The route drawn for the time choice is removed and, when an origin address
                    // exists, the camera returns to its point; with no origin the camera stays
                    // where it is.
                    context.MapViewModel.ClearRouteAnnotations();
                    if (context.OrderViewModelParameters.OriginAddress?.Address != null)
                    {
                        context.MapViewModel.AnimateCameraToPoint(context.OrderViewModelParameters.OriginAddress.Address.LatLng);
                    }
                    RemoveSection(new SectionEventArgs
                    {
                        Section = Section.DateTimePicker
                    });
                    break;
                case Section.NumberOfPassengerPicker:
                    RemoveSection(new SectionEventArgs
                    {
                        Section = Section.NumberOfPassengerPicker
                    });
                    // The passenger choice is undone in two places: the slider goes back to 1 and
                    // the order parameter back to 0.
                    context.SliderNoOfPassengers = 1;
                    context.OrderViewModelParameters.NoOfPassengers = 0;
                    break;
                case Section.ChooseMeetingpointsFromList:
                    RemoveSection(new SectionEventArgs
                    {
                        Section = Section.ChooseMeetingpointsFromList,
                    });
                    break;
            }

        }
        public void NavigateToStep(RootPageViewModel context, Section section)
        {
            // Splash is shown but never recorded, so back navigation can't return to it.
            if (section != Section.Splash)
            {
                SectionStack.Push(section);
            }
            switch (section)
            {
                case Section.Splash:
                    break;
                case Section.Map:
                    // Map is the root: everything beneath its own push is dropped, leaving Map
                    // as the only entry.
                    SectionStack.Clear();
                    SectionStack.Push(section);
                    context.MapViewModel.ShowNearbyCars = SharedApp.AppConfiguration.ShowNearbyCars;
                    context.MapViewModel.ShowUserLocation = true;
                    break;
                case Section.Offers:
                case Section.OfferDetails:
                case Section.WaitingRoom:
                case Section.MiritecOffers:
                case Section.MiritecOfferDetails:
                    // On entry, offer and waiting-room sections hide coverage zones, meeting
                    // points and nearby cars, and clear the skip-destination and pickup-confirmed
                    // flags.
                    context.IsNavigateBackVisible = true;
                    context.MapViewModel.RemoveCoverageZonesAndMeetingPoints();
                    context.MapViewModel.ShowNearbyCars = false;
                    context.SkipDestination = false;
                    context.PickupTimeConfirmed = false;
                    break;
                case Section.OrderParameters:
                    break;
                case Section.ChooseFromMap:
                case Section.ChooseMeetingpointsFromList:
                    context.IsNavigateBackVisible = true;
                    context.MapViewModel.ShowNearbyCars = false;
                    break;
                case Section.DateTimePicker:
                    context.IsNavigateBackVisible = true;
                    context.MapViewModel.ShowNearbyCars = false;
                    break;
                case Section.NumberOfPassengerPicker:
                    context.IsNavigateBackVisible = true;
                    context.MapViewModel.ShowNearbyCars = false;
                    break;
                case Section.ConfirmMeetingPoint:
                    context.IsNavigateBackVisible = true;
                    context.MapViewModel.ShowNearbyCars = false;
                    break;
            }
        }

        void Reset(RootPageViewModel context)
        {
            // Keeps only the bottom entry; for example, [Map, Offers, OfferDetails] becomes [Map].
            // An empty stack stays empty.
            while (SectionStack.Count > 1)
            {
                SectionStack.Pop();
            }

            context.IsNavigateBackVisible = false;

            // Nearby cars follow the app configuration again, so SharedApp.AppConfiguration must
            // be set before Reset runs.
            context.MapViewModel.ShowNearbyCars = SharedApp.AppConfiguration.ShowNearbyCars;
            context.MapViewModel.ShowUserLocation = true;

            context.ClearTracking();

            context.ClearFromAddress();

            context.ResetTravelParameters();

            // SelectedWaitingRoomOrder must be non-null here, since only its Id is cleared.
            context.SelectedWaitingRoomOrder.Id = null;

            context.SkipDestination = false;
            context.PickupTimeConfirmed = false;
        }
    }
}
