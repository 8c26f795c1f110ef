/*
 * Runs a single page whose panels are swapped in and out of RootAbsoluteLayout as the shared
 * section controller reports sections added or removed. Each section value is matched in a switch
 * to insert or remove methods. These add views at absolute bounds, resize the map view to fill the
 * space the panels leave, and run fade or slide animations before the event's callback is invoked.
 * The offer, detail, waiting room and meeting point list views are built lazily and cached in
 * fields that RemoveSection clears, while the other panels are built once in the constructor. A
 * separate subscription to check-in order updates shows, replaces or removes a card for the first
 * order whose status is OnItsWay.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using FFImageLoading.Svg.Forms;
using selvino.ViewModels;
using selvino.Views.Sections;
using Shared.Forms;
using Shared.Forms.Models;
using SharedForms.Events;
using SharedForms.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace selvino.Views
{
    public partial class RootPage : ContentPage
    {
        /// <summary>
        /// The map view is added by InsertMapSection; after that only its layout bounds change, so
        /// it fills whatever height the current panels leave free.
        /// </summary>
        private readonly MapSection mapSection;
        private readonly FromToAddressSection fromToAddressSection;
        private readonly FromToAddressWaitingRoomSection fromToAddressWaitingRoomSection;
        private readonly PickFromMapSection pickFromMapSection;
        private readonly ActivityIndicator activityIndicator;
        private readonly SvgCachedImage mapPinImage;
        /// <summary>
        /// Lazily built offer views: RemoveSection sets these fields to null unless told to keep
        /// them in memory, and the insert methods then build new instances.
        /// </summary>
        private OfferDetailsSection offersDetailsSection;
        private MiritecOfferDetailsSection miritecOffersDetailsSection;
        private MiritecOffersSection miritecOffersSection;

        /// <summary>
        /// Also lazily built and cleared by RemoveSection, so each null check in the insert methods
        /// decides whether a new view is created.
        /// </summary>
        private SegmentedOffersSection offersSection;
        private WaitingRoomSection waitingRoomSection;
        /// <summary>
        /// Zero until InsertMapSection copies SharedApp.ScreenHeight into it. Slide-in panels are
        /// laid out with their top at this value, just below the visible area, and then translated
        /// up.
        /// </summary>
        private double pageHeight;
        private readonly ConfirmMeetingPointSection confirmMeetingPointSection;
        private readonly ErrorPickFromMapSection errorPickFromMapSection;
        /// <summary>
        /// Card for the order on its way. RemoveOrderParameterSections can detach the view from the
        /// layout while this field still holds it.
        /// </summary>
        private ActiveItemsSection activeItem;
        private NoOfPassengersSection noOfPassengersSection;
        /// <summary>
        /// Null whenever the meeting point list is not shown. The ChooseMeetingpointsFromList
        /// handler uses this as its guard against building a second list.
        /// </summary>
        private PickMeetingpointSection pickMeetingpointSection;
        private readonly OrderParametersSection orderParametersSection;
        private readonly DateTimePickerSection dateTimePickerSection;
        
        /// <summary>
        /// Vertical insets applied as padding to full-height panels and subtracted when the active
        /// order card is placed at the bottom.
        /// </summary>
        private readonly Thickness paddingSafeArea;

        public RootPage()
        {
            SharedApp.SectionController.SectionAdded += SectionController_SectionAdded;
            SharedApp.SectionController.SectionRemoved += SectionController_SectionRemoved;

            InitializeComponent();

            NavigationPage.SetHasNavigationBar(this, false);

            var deviceSafeArea = SharedApp.NativePlatformService.GetDeviceSafeArea();

            // On Android the status bar and navigation bar heights are added to the device insets;
            // on other platforms only the insets count. For example, a status bar of 24 with a top
            // inset of 0 gives a top padding of 24.
            paddingSafeArea = new Thickness(0,
                (Device.RuntimePlatform == Device.Android ? SharedApp.AndroidStatusBarHeight : 0) +
                deviceSafeArea.Top, 0,
                (Device.RuntimePlatform == Device.Android ? SharedApp.AndroidNavigationBarHeight : 0) +
                deviceSafeArea.Bottom);

            mapSection = new MapSection();
            activityIndicator = new ActivityIndicator { IsRunning = true };
            fromToAddressSection = new FromToAddressSection();
            fromToAddressWaitingRoomSection = new FromToAddressWaitingRoomSection();
            pickFromMapSection = new PickFromMapSection { Padding = paddingSafeArea };
            // These slide-in panels start transparent. InsertBottomSlideInSection makes them
            // opaque only after setting their bounds, and RemoveBottomSlideInSection makes them
            // transparent again.
            confirmMeetingPointSection = new ConfirmMeetingPointSection { Opacity = 0 };
            errorPickFromMapSection = new ErrorPickFromMapSection();
            orderParametersSection = new OrderParametersSection { Padding = paddingSafeArea };
            dateTimePickerSection = new DateTimePickerSection { Padding = paddingSafeArea, Opacity = 0 };
            noOfPassengersSection = new NoOfPassengersSection { Padding = paddingSafeArea, Opacity = 0 };
            
            // The pin asset depends on the app name; size and aspect are the same in both
            // branches, so the centering offsets used in InsertChooseFromMapSection hold for
            // either image.
            if (SharedApp.AppName == "no.melmetia.selvino")
            {
                mapPinImage = new SvgCachedImage
                {
                    Source = "resource://selvino.Assets.mapPin.svg",
                    HeightRequest = 70,
                    WidthRequest = 40,
                    Aspect = Aspect.AspectFit,
                    IsEnabled = false
                };
            }
            else
            {
                mapPinImage = new SvgCachedImage
                {
                    Source = "resource://selvino.Assets.mapPinBrand.svg",
                    HeightRequest = 70,
                    WidthRequest = 40,
                    Aspect = Aspect.AspectFit,
                    IsEnabled = false
                };
            }

            // Lets the note entry take focus when its container becomes visible.
            OrderNoteContainer.PropertyChanged += OrderNoteContainer_PropertyChanged;

            // The handler compares the incoming orders with the card currently shown and removes
            // it, keeps it, or swaps it for a card of a different order.
            SharedApp.EventAggregator.GetEvent<CheckInOrderUpdateReceivedEvent>().Subscribe(
                async activeOrders =>
                {
                    // Updates are acted on only while Map is the top section; an update that
                    // arrives while any other section is on top changes nothing.
                    if (SharedApp.SectionController.SectionStack?.Count == 0)
                    {
                        return;
                    }

                    if ((Section) SharedApp.SectionController.SectionStack.Peek() != Section.Map)
                    {
                        return;
                    }

                    // Find returns the first order with this status, so at most one card is shown
                    // even if several orders are on their way.
                    var activeOrder = activeOrders.Find(ou => ou.OrderStatus == "OnItsWay");

                    // The handler is detached before removal so the dropped view model no longer
                    // moves this page's card.
                    if (activeOrder == null && activeItem != null)
                    {
                        ((ActiveOrderViewModel) activeItem.BindingContext).TranslateActiveOrderItemEvent -= TranslateActiveOrderItemEvent;
                        RemoveSection(activeItem);
                        activeItem = null;
                        return;
                    }

                    if (activeOrder == null)
                    {
                        return;
                    }

                    // Same order as the card already shown: nothing is fetched or rebuilt.
                    if (activeItem != null && ((ActiveOrderViewModel) activeItem.BindingContext).Id == activeOrder.Id)
                    {
                        return;
                    }

                    // Only the text before the first comma of each address is shown, so "A, B"
                    // becomes "A". A null ToAddress leaves ToAddressLabel null.
                    var orderResponse = await SharedApp.OrderService.GetOrderDetails(activeOrder.Id.ToString());

                    var activeOrderViewModel = new ActiveOrderViewModel((RootPageViewModel) BindingContext)
                    {
                        FromAddressLabel = orderResponse.FromAddress.Split(',').FirstOrDefault(),
                        ToAddressLabel = orderResponse.ToAddress?.Split(',').FirstOrDefault(),
                        BookingNumber = orderResponse.BookingNumber,
                        CarId = SharedApp.AppName == "no.melmetia.quavotra"
                            ? ""
                            : orderResponse.CarName,
                        Id = activeOrder.Id,
                        DisplayName = orderResponse.CompanyName
                    };

                    // The card of another order gives way: its handler is detached and it is dropped.
                    if (activeItem != null)
                    {
                        ((ActiveOrderViewModel) activeItem.BindingContext).TranslateActiveOrderItemEvent -= TranslateActiveOrderItemEvent;
                        RemoveSection(activeItem);
                    }

                    activeOrderViewModel.TranslateActiveOrderItemEvent += TranslateActiveOrderItemEvent;

                    // activeItem is set before the 5 s delay in InsertActiveItem. An update for
                    // the same Id during that wait returns at the Id check. An update with no
                    // order on its way sets the field to null, so InsertActiveItem then adds
                    // nothing.
                    activeItem = new ActiveItemsSection
                    {
                        BindingContext = activeOrderViewModel,
                        TranslationX = 0
                    };

                    await InsertActiveItem(5000);
                });
        }

        /// <summary>
        /// Needs activeItem set and a Grid named ActiveItemGrid in its content. With a page width
        /// of 400 and a grid width of 260, expanding moves the card to TranslationX -140 so the
        /// grid's 260 units show. Collapsing returns it to -300, leaving 100 units visible at the
        /// left edge.
        /// </summary>
        private void TranslateActiveOrderItemEvent(object sender, bool expand)
        {
            if (expand)
            {
                var activeItemGrid = activeItem.Content.FindByName("ActiveItemGrid") as Grid;
                activeItem.TranslateTo(-activeItem.Width + activeItemGrid.Width, 0, 500, Easing.BounceOut);
            }
            else
            {
                activeItem.TranslateTo(-activeItem.Width + 100, 0, 500, Easing.BounceOut);
            }
        }

        /// <summary>
        /// Mostly undoes what SectionAdded did for the same section and restores the panel that
        /// came before it. The callback runs after the awaited steps, but work started through
        /// async void methods such as InsertOrderParameterSections may still be running then.
        /// </summary>
        private async void SectionController_SectionRemoved(object sender, SectionEventArgs e)
        {
            switch (e.Section)
            {
                case Section.OrderParameters:
                    RemoveOrderParameterSections();
                    break;
                case Section.Splash:
                    HideSplashSection();
                    break;
                case Section.Offers:
                    RemoveOffersSection(e);
                    break;
                case Section.MiritecOffers:
                    RemoveMiritecOffersSection(e);
                    break;
                // Leaving details slides the cached offers list back into place without a page
                // fade, and without resizing the map or removing panels again.
                case Section.OfferDetails:
                    await InsertOffersSection(false, true, true);
                    break;
                case Section.MiritecOfferDetails:
                    await InsertMiritecOffersSection(false, true, true);
                    break;
                case Section.WaitingRoom:
                    RemoveWaitingRoomSection();
                    break;
                case Section.ChooseFromMap:
                    RemoveChooseFromMapSection();
                    break;
                // Stepping back from a picker hides it and restores the previous step: order
                // parameters, or the date and time picker when leaving the passenger count.
                case Section.ConfirmMeetingPoint:
                    await RemoveBottomSlideInSection(confirmMeetingPointSection);
                    InsertOrderParameterSections();
                    break;
                case Section.DateTimePicker:
                    await RemoveBottomSlideInSection(dateTimePickerSection);
                    InsertOrderParameterSections(true);
                    break;
                case Section.NumberOfPassengerPicker:
                    await RemoveBottomSlideInSection(noOfPassengersSection);
                    InsertBottomSlideInSection(dateTimePickerSection);
                    break;
                case Section.ChooseMeetingpointsFromList:
                    await RemoveBottomSlideInSection(pickMeetingpointSection);
                    break;
            }
            
            // Called even for sections with no matching case, so the controller is always
            // answered.
            e.Callback?.Invoke(null);
        }
        
        /// <summary>
        /// Mirrors RemoveOffersSection for the miritec offers, which have no address bar to remove.
        /// </summary>
        private void RemoveMiritecOffersSection(SectionEventArgs e)
        {
            RemoveSection(miritecOffersSection, e.KeepPreviousSectionInMemory);

            if (!e.KeepPreviousSectionInMemory)
            {
                RemoveSection(miritecOffersDetailsSection);
            }
            InsertOrderParameterSections(true);
        }
        
        /// <summary>
        /// With KeepPreviousSectionInMemory set, only the list is detached; the address bar and
        /// details view stay in the layout and all three cached instances survive.
        /// </summary>
        private void RemoveOffersSection(SectionEventArgs e, bool gotoWaitingRoom = false)
        {
            RemoveSection(offersSection, e.KeepPreviousSectionInMemory);
            if (!e.KeepPreviousSectionInMemory)
            {
                RemoveSection(fromToAddressSection);
                RemoveSection(offersDetailsSection);
            }

            // The waiting room takes the place of the order parameters panel.
            if (!gotoWaitingRoom)
            {
                InsertOrderParameterSections(true);
            }
        }

        /// <summary>
        /// Builds or reveals the views for the section just pushed. The callback waits for the
        /// awaited animations, but not for steps inside async void helpers.
        /// </summary>
        private async void SectionController_SectionAdded(object sender, SectionEventArgs e)
        {
            switch (e.Section)
            {
                case Section.Map:
                    InsertMapSection();
                    break;
                case Section.OrderParameters:
                    InsertOrderParameterSections();
                    break;
                case Section.Splash:
                    ShowSplashSection();
                    break;
                case Section.Offers:
                    await InsertOffersSection(true, false, false);
                    break;
                case Section.MiritecOffers:
                    await InsertMiritecOffersSection(true, false, false);
                    break;
                case Section.OfferDetails:
                    await InsertOfferDetailsSection();
                    break;
                case Section.MiritecOfferDetails:
                    await InsertMiritecOfferDetailsSection();
                    break;
                case Section.WaitingRoom:
                    // The offer views are detached before the waiting room appears, without
                    // bringing back the order parameters panel.
                    // KeepPreviousSectionInMemory decides whether their cached instances survive.
                    RemoveOffersSection(e, true);
                    await InsertWaitingRoomSection();
                    break;
                case Section.ChooseFromMap:
                    InsertChooseFromMapSection();
                    break;
                case Section.ConfirmMeetingPoint:
                    InsertConfirmMeetingPointSection();
                    break;
                case Section.DateTimePicker:
                    
                    // The panel to hide depends on how the meeting point was chosen: the confirm
                    // panel after map picking, the order parameters panel otherwise.
                    if (e.PickedMeetingPointFromMap)
                    {
                        await RemoveBottomSlideInSection(confirmMeetingPointSection);
                    }
                    else
                    {                 
                        RemoveOrderParameterSections();
                    }
                    
                    // The meeting point list may still be open when the date and time picker is
                    // requested, so it is slid out first.
                    if (pickMeetingpointSection != null)
                    {
                        await RemoveBottomSlideInSection(pickMeetingpointSection);
                    }
                    
                    InsertBottomSlideInSection(dateTimePickerSection);

                    break;
                case Section.NumberOfPassengerPicker:
                    await RemoveBottomSlideInSection(dateTimePickerSection);
                    InsertBottomSlideInSection(noOfPassengersSection);

                    break;
                case Section.ChooseMeetingpointsFromList:

                    // The list is built only once while shown; a repeated add event does nothing
                    // until RemoveSection has cleared the field.
                    if (pickMeetingpointSection == null)
                    {
                        pickMeetingpointSection =
                            new PickMeetingpointSection {Opacity = 0};
                        RootAbsoluteLayout.Children.Add(pickMeetingpointSection);
                        
                        // Requires a MenuSection named MenuSectionView; otherwise the nullable sum
                        // is null and the double cast throws. With pageHeight 800, a menu height
                        // of 200 and a top inset of 40, the list is 560 high. It is placed at y
                        // 800 and translated up by its own height, ending right below the menu.
                        var orderParameterSectionHeight =
                            (orderParametersSection.FindByName("MenuSectionView") as MenuSection)?.Height + paddingSafeArea.Top;
                        
                        AbsoluteLayout.SetLayoutBounds(pickMeetingpointSection,
                            new Rectangle(0, pageHeight, Width, pageHeight - (double) orderParameterSectionHeight));

                        pickMeetingpointSection.Opacity = 1;

                        await pickMeetingpointSection.TranslateTo(0, -pickMeetingpointSection.Height, 250,
                            Easing.CubicInOut);
                    }

                    break;
            }

            e.Callback?.Invoke(null);
        }

        private void ShowSplashSection()
        {
            SplashSection.IsVisible = true;
        }

        private void HideSplashSection()
        {
            SplashSection.IsVisible = false;
        }

        /// <summary>
        /// Returning true consumes the back press: while commands cannot run, and when there is a
        /// section to go back to. Only with one section or fewer left does the base behavior apply.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            var bindingContext = (RootPageViewModel) this.BindingContext;

            if (!bindingContext.CanExecuteCommand)
            {
                return true;
            }

            if (SharedApp.SectionController.SectionStack.Count > 1)
            {
                SharedApp.SectionController.NavigateBack(bindingContext);
                return true;
            }

            return base.OnBackButtonPressed();
        }

        /// <summary>
        /// With useTransition, the loading screen covers the swap by fading in before and out
        /// after. Not awaited by callers, so the rest of a caller's switch case continues at the
        /// first await.
        /// </summary>
        private async void InsertOrderParameterSections(bool useTransition = false)
        {
            if (useTransition)
            {
                LoadingScreen.IsVisible = true;
                await LoadingScreen.FadeTo(1, 250);
            }

            RootAbsoluteLayout.Children.Add(orderParametersSection);

            // The map is moved only after a 250 ms wait and placed below the panel using its
            // Height at that point. With pageHeight 800 and a panel height of 300, the map takes y
            // 300 with height 500.
            await Task.Delay(250);

            AbsoluteLayout.SetLayoutBounds(mapSection,
                new Rectangle(0, orderParametersSection.Height, Width, pageHeight - orderParametersSection.Height));

            if (useTransition)
            {
                await LoadingScreen.FadeTo(0, 250);
                LoadingScreen.IsVisible = false;
            }
        }

        /// <summary>
        /// Async void, so the SectionAdded callback can fire while the list is still sliding out.
        /// RemoveBottomSlideInSection ignores a null list.
        /// </summary>
        private async void InsertConfirmMeetingPointSection()
        {
            RemoveOrderParameterSections();
            await RemoveBottomSlideInSection(pickMeetingpointSection);
            InsertBottomSlideInSection(confirmMeetingPointSection);
        }

        /// <summary>
        /// The section is laid out with its top at pageHeight, below the visible area, and then
        /// translated up by its own height so its bottom meets the page bottom.
        /// </summary>
        private void InsertBottomSlideInSection(View section)
        {
            // Map picking views are cleared without restoring the order parameters panel, since a
            // bottom panel takes its place.
            RemoveChooseFromMapSection(true);
            RootAbsoluteLayout.Children.Add(section);
            AbsoluteLayout.SetLayoutBounds(section, new Rectangle(0, pageHeight, Width, AbsoluteLayout.AutoSize));
            section.Opacity = 1;
            section.TranslateTo(0, -section.Height, 250, Easing.CubicInOut);
        }

        /// <summary>
        /// Translating back to 0 returns the view to its layout position below the screen before it
        /// is made transparent and detached. A null section is ignored.
        /// </summary>
        private async Task RemoveBottomSlideInSection(View section)
        {
            if (section == null)
            {
                return;
            }

            await section.TranslateTo(0, 0, 250, Easing.CubicInOut);
            section.Opacity = 0;
            RemoveSection(section);
        }

        /// <summary>
        /// Needs both offers views to exist, as created by an earlier offers insert. The list
        /// shifts 100 units left while the details view, laid out at x equal to Width, is
        /// translated by -Width onto the screen.
        /// </summary>
        private async Task InsertOfferDetailsSection()
        {
            await Task.WhenAll(offersSection.TranslateTo(-100, 0, 250, Easing.CubicInOut),
                offersDetailsSection.TranslateTo(-Width, 0, 250, Easing.CubicInOut));
        }
        private async Task InsertMiritecOfferDetailsSection()
        {
            await Task.WhenAll(miritecOffersSection.TranslateTo(-100, 0, 250, Easing.CubicInOut),
                miritecOffersDetailsSection.TranslateTo(-Width, 0, 250, Easing.CubicInOut));
        }
        
        /// <summary>
        /// Same flow as InsertOffersSection but with the miritec views and no address bar.
        /// </summary>
        private async Task InsertMiritecOffersSection(bool usePageTransition, bool useSlideTransition,
            bool returnsFromOfferDetails)
        {
            // Any open picker is detached first; RemoveSection ignores views not in the layout.
            RemoveSection(noOfPassengersSection);
            RemoveSection(dateTimePickerSection);

            if (usePageTransition)
            {
                LoadingScreen.IsVisible = true;
                await LoadingScreen.FadeTo(1, 250);
            }

            if (miritecOffersSection == null)
            {
                miritecOffersSection = new MiritecOffersSection();
            }

            RootAbsoluteLayout.Children.Add(miritecOffersSection,
                new Rectangle(0, SharedApp.MapSpace(0.3), Width,
                    pageHeight - SharedApp.MapSpace(0.3)));

            if (miritecOffersDetailsSection == null)
            {
                miritecOffersDetailsSection = new MiritecOfferDetailsSection();
            }

            // The details view starts one page width to the right, off screen, until
            // InsertMiritecOfferDetailsSection slides it in.
            RootAbsoluteLayout.Children.Add(miritecOffersDetailsSection,
                new Rectangle(Width, SharedApp.MapSpace(0.3), Width,
                    pageHeight - SharedApp.MapSpace(0.3)));
            
            // When returning from details, the map bounds and removed panels are left as the first
            // insert set them.
            if (!returnsFromOfferDetails)
            {
                AbsoluteLayout.SetLayoutBounds(mapSection,
                    new Rectangle(0, 0, Width, pageHeight - miritecOffersSection.Height));

                RemoveSection(activityIndicator);
                RemoveSection(orderParametersSection);
            }

            if (usePageTransition)
            {
                await LoadingScreen.FadeTo(0, 250);
                LoadingScreen.IsVisible = false;
            }

            // Slides the list back to its layout position and pushes the details view right, off
            // screen again.
            if (useSlideTransition)
            {
                await Task.WhenAll(miritecOffersSection.TranslateTo(0, 0, 250, Easing.CubicInOut),
                    miritecOffersDetailsSection.TranslateTo(Width, 0, 250, Easing.CubicInOut));
            }
        }
        
        /// <summary>
        /// usePageTransition fades the loading screen around the rebuild. useSlideTransition plays
        /// the back slide from details. returnsFromOfferDetails skips the map resize and panel
        /// removal.
        /// </summary>
        private async Task InsertOffersSection(bool usePageTransition, bool useSlideTransition,
            bool returnsFromOfferDetails)
        {
            RemoveSection(noOfPassengersSection);
            RemoveSection(dateTimePickerSection);

            if (usePageTransition)
            {
                LoadingScreen.IsVisible = true;
                await LoadingScreen.FadeTo(1, 250);
            }

            if (offersSection == null)
            {
                offersSection = new SegmentedOffersSection();
            }

            RootAbsoluteLayout.Children.Add(offersSection,
                new Rectangle(0, SharedApp.MapSpace(0.3), Width,
                    pageHeight - SharedApp.MapSpace(0.3)));

            // The address bar sits 80 units above the list's top. For example, if MapSpace(0.3)
            // gave 240, the list would start at 240 and the bar at 160.
            RootAbsoluteLayout.Children.Add(fromToAddressSection,
                new Rectangle(0, SharedApp.MapSpace(0.3) - 80, Width,
                    AbsoluteLayout.AutoSize));

            if (offersDetailsSection == null)
            {
                offersDetailsSection = new OfferDetailsSection();
            }

            RootAbsoluteLayout.Children.Add(offersDetailsSection,
                new Rectangle(Width, SharedApp.MapSpace(0.3), Width,
                    pageHeight - SharedApp.MapSpace(0.3)));
            
            if (!returnsFromOfferDetails)
            {
                // The map's height becomes what is left above the list. With pageHeight 800 and a
                // list height of 560, the map is 240 high.
                AbsoluteLayout.SetLayoutBounds(mapSection,
                    new Rectangle(0, 0, Width, pageHeight - offersSection.Height));

                

                RemoveSection(activityIndicator);
                RemoveSection(orderParametersSection);
            }

            if (usePageTransition)
            {
                await LoadingScreen.FadeTo(0, 250);
                LoadingScreen.IsVisible = false;
            }

            if (useSlideTransition)
            {
                await Task.WhenAll(offersSection.TranslateTo(0, 0, 250, Easing.CubicInOut),
                    offersDetailsSection.TranslateTo(Width, 0, 250, Easing.CubicInOut));
            }
        }

        /// <summary>
        /// gotoOffers is passed as true by InsertBottomSlideInSection, which only needs the map
        /// picking views cleared.
        /// </summary>
        private void RemoveChooseFromMapSection(bool gotoOffers = false)
        {
            RemoveSection(errorPickFromMapSection);
            RemoveSection(mapPinImage);
            RemoveSection(pickFromMapSection);

            // Under the miritec app name, closing map picking does not bring back the order
            // parameters panel.
            if (!gotoOffers && SharedApp.AppName != "no.melmetia.miritec")
            {
                InsertOrderParameterSections();
            }
        }

        /// <summary>
        /// The map takes the full page while picking, with the picker panel at the top and the pin
        /// and error panel centered over the map.
        /// </summary>
        private void InsertChooseFromMapSection()
        {
            RemoveOrderParameterSections();
            
            RootAbsoluteLayout.Children.Add(pickFromMapSection,
                new Rectangle(0, 0, Width, AbsoluteLayout.AutoSize));
            // The 40 by 70 pin is offset so its bottom center lands on the page center. With a 400
            // by 800 page it sits at x 180, y 330 and ends at y 400.
            RootAbsoluteLayout.Children.Add(mapPinImage,
                new Rectangle(Width / 2 - 20, Height / 2 - 70, AbsoluteLayout.AutoSize,
                    AbsoluteLayout.AutoSize));
            // The error panel starts 110 units above the center, 40 units above the pin's top.
            RootAbsoluteLayout.Children.Add(errorPickFromMapSection,
                new Rectangle(0, Height / 2 - 110, Width, AbsoluteLayout.AutoSize));
            AbsoluteLayout.SetLayoutBounds(mapSection, new Rectangle(0, 0, Width, pageHeight));
        }

        /// <summary>
        /// The offers and details fields are cleared here whatever the earlier
        /// KeepPreviousSectionInMemory flag was, because RemoveSection is called without it.
        /// </summary>
        private void RemoveWaitingRoomSection()
        {
            RemoveSection(offersSection);
            RemoveSection(offersDetailsSection);
            RemoveSection(waitingRoomSection);
            RemoveSection(fromToAddressWaitingRoomSection);

            InsertOrderParameterSections(true);
        }

        /// <summary>
        /// Must run before the other inserts, since it sets pageHeight, which their bounds are
        /// computed from.
        /// </summary>
        private void InsertMapSection()
        {
            pageHeight = SharedApp.ScreenHeight;

            RootAbsoluteLayout.Children.Add(mapSection, new Rectangle(0, 0, Width, pageHeight));

            InsertOrderParameterSections();
        }

        /// <summary>
        /// The loading screen hides the swap. The waiting room takes the space below MapSpace(0.6),
        /// its address bar sits 80 units above it, and after a 50 ms wait the map is sized to fill
        /// exactly the space above.
        /// </summary>
        private async Task InsertWaitingRoomSection()
        {
            LoadingScreen.IsVisible = true;

            await LoadingScreen.FadeTo(1, 250);

            if (waitingRoomSection == null)
            {
                waitingRoomSection = new WaitingRoomSection();
            }

            RemoveSection(orderParametersSection);

            RootAbsoluteLayout.Children.Add(waitingRoomSection,
                new Rectangle(0, SharedApp.MapSpace(0.6), Width, pageHeight - SharedApp.MapSpace(0.6)));

            RootAbsoluteLayout.Children.Add(fromToAddressWaitingRoomSection,
                new Rectangle(0, SharedApp.MapSpace(0.6) - 80, Width, AbsoluteLayout.AutoSize));

            await Task.Delay(50);

            AbsoluteLayout.SetLayoutBounds(mapSection, new Rectangle(0, 0, Width, SharedApp.MapSpace(0.6)));

            await LoadingScreen.FadeTo(0, 250);
            LoadingScreen.IsVisible = false;
        }

        /// <summary>
        /// The active order card is detached along with the panel, but activeItem keeps the
        /// instance, so an update for the same order does not add it back.
        /// </summary>
        private void RemoveOrderParameterSections()
        {
            if (activeItem != null)
            {
                RemoveSection(activeItem);
            }
            
            RemoveSection(orderParametersSection);
            AbsoluteLayout.SetLayoutBounds(mapSection, new Rectangle(0, 0, Width, pageHeight));
        }

        /// <summary>
        /// Only a view that is currently in the layout is detached. For the offer and miritec offer
        /// lists and their detail views, the cached field is also cleared unless
        /// keepSectionInMemory is set, so the next insert builds a fresh instance. The waiting room
        /// and meeting point fields are always cleared, whatever the flag says.
        /// </summary>
        private void RemoveSection(View section, bool keepSectionInMemory = false)
        {
            if (section != null && RootAbsoluteLayout.Children.Contains(section))
            {
                RootAbsoluteLayout.Children.Remove(section);

                if (!keepSectionInMemory && section is SegmentedOffersSection)
                {
                    offersSection = null;
                }
                else if (!keepSectionInMemory && section is OfferDetailsSection)
                {
                    offersDetailsSection = null;
                }
                else if (!keepSectionInMemory && section is MiritecOffersSection)
                {
                    miritecOffersSection = null;
                }
                else if (!keepSectionInMemory && section is MiritecOfferDetailsSection)
                {
                    miritecOffersDetailsSection = null;
                }
                else if (section is WaitingRoomSection)
                {
                    waitingRoomSection = null;
                }
                else if (section is PickMeetingpointSection)
                {
                    pickMeetingpointSection = null;
                }
            }
        }

        /// <summary>
        /// With pageHeight 800, a card height of 120 and a bottom inset of 34, the card's top is at
        /// 626. It then slides to TranslationX of -Width + 100, leaving the card's rightmost 100
        /// units visible at the left edge.
        /// </summary>
        private async Task InsertActiveItem(int delay)
        {
            await Task.Delay(delay);
            // A later update may have cleared activeItem during the delay, in which case nothing
            // is added.
            if (activeItem != null)
            {
                activeItem.TranslationX = 0;

                activeItem.Padding = new Thickness(0, 10, 0, 0);
                RootAbsoluteLayout.Children.Add(activeItem);
                AbsoluteLayout.SetLayoutBounds(activeItem,
                    new Rectangle(0, pageHeight - activeItem.Height - paddingSafeArea.Bottom - 20, Width,
                        AbsoluteLayout.AutoSize));

                await activeItem.TranslateTo(-activeItem.Width + 100, 0, 500, Easing.BounceOut);
            }
        }

        /// <summary>
        /// Reacts only when IsVisible changes to true; the 25 ms wait comes before the entry is
        /// focused.
        /// </summary>
        private async void OrderNoteContainer_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == IsVisibleProperty.PropertyName && ((ContentView)sender).IsVisible)
            {
                await Task.Delay(25);
                OrderNoteEntry.Focus();
            }
        }
    }
}
