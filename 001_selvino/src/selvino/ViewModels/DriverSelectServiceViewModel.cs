/*
 * Lets a driver pick a shift slot and a vehicle, then submit both to the dispatch service. On
 * navigation it first checks that a driver profile exists. It then loads services grouped by
 * service name, and vehicles with the available ones first. Tapping a slot or a vehicle marks it
 * as the selected item and stores it in a private field. The submit command checks those fields,
 * sends them, and closes the modal page on success. CanExecuteCommand is cleared at the start of
 * each handler and set again before each normal return, so the bound commands are disabled while
 * one runs.
 */
namespace selvino.ViewModels
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using selvino.Services;
    using Prism.Commands;
    using Prism.Navigation;
    using Prism.Services;
    using Shared.Forms;
    using Shared.Forms.Models;
    using SharedForms.Events;
    using SharedForms.Resources;

    public class DriverSelectServiceViewModel : ViewModelBase
    {
        private List<IGrouping<string, AvailableServiceModel>> serviceList;
        private List<VehicleModel> vehicleList;
        private List<SlotModel> slotList;


        // selectors
        private SlotModel selectedSlot;
        private VehicleModel selectedVehicle;
        /// <summary>
        /// selectedService is only set from the chosen slot's ParentService, so it stays null until
        /// a slot has been tapped.
        /// </summary>
        private ServiceModel selectedService;

        public DriverSelectServiceViewModel(INavigationService navigationService, IPageDialogService pageDialogService) : base(navigationService, pageDialogService)
        {
            this.LogoutCommand = new DelegateCommand(() =>
            {
                SharedApp.EventAggregator.GetEvent<LogoutEvent>().Publish();
            });

            this.SelectSlotCommand = new DelegateCommand<SlotModel>(this.SelectSlot).ObservesCanExecute(() => this.CanExecuteCommand);
            this.SelectVehicleCommand = new DelegateCommand<VehicleModel>(this.SelectVehicle).ObservesCanExecute(() => this.CanExecuteCommand);
            this.SelectServiceSlotAndCarCommand = new DelegateCommand(this.SelectServiceSlotAndCar).ObservesCanExecute(() => this.CanExecuteCommand);
        }

        public List<IGrouping<string, AvailableServiceModel>> SortedCountries { get; set; }

        #region Commands
        public DelegateCommand LogoutCommand { get; set; }
        public DelegateCommand<AvailableServiceModel> SelectServiceCommand { get; set; }
        public DelegateCommand<VehicleModel> SelectVehicleCommand { get; set; }
        public DelegateCommand<SlotModel> SelectSlotCommand { get; set; }

        public DelegateCommand SelectServiceSlotAndCarCommand { get; set; }

        /// <summary>
        /// The service check shows ChooseAShift because a service is only set by picking a slot. A
        /// null result from SelectServiceAsync counts as failure; any other result re-enables
        /// commands and pops the modal page.
        /// </summary>
        private async void SelectServiceSlotAndCar()
        {
            this.CanExecuteCommand = false;

            if (this.selectedService == null)
            {
                await this.PageDialogService.DisplayAlertAsync(LocalizationHelper.GetLocalizedString("Error"), LocalizationHelper.GetLocalizedString("ChooseAShift"), LocalizationHelper.GetLocalizedString("Ok"));
                this.CanExecuteCommand = true;
                return;
            }

            if (this.selectedVehicle == null)
            {
                await this.PageDialogService.DisplayAlertAsync(LocalizationHelper.GetLocalizedString("Error"), LocalizationHelper.GetLocalizedString("ChooseAVehicle"), LocalizationHelper.GetLocalizedString("Ok"));
                this.CanExecuteCommand = true;
                return;
            }

            // Slot and Service are set together in SelectSlot, so Slot is non-null whenever the
            // service check has passed.
            var result = await NorviRiaDispatchService.SelectServiceAsync(new SelectedServiceModel
            {
                Service = this.selectedService,
                Slot = this.selectedSlot,
                Vehicle = this.selectedVehicle,
            });

            if (result == null)
            {
                await this.PageDialogService.DisplayAlertAsync(LocalizationHelper.GetLocalizedString("Error"), LocalizationHelper.GetLocalizedString("ErrorSelectingService"), LocalizationHelper.GetLocalizedString("Ok"));
                this.CanExecuteCommand = true;
                return;
            }

            this.CanExecuteCommand = true;
            await this.NavigationService.GoBackAsync(useModalNavigation: true);
        }

        /// <summary>
        /// Taps on unavailable vehicles are ignored without a message. Otherwise IsSelected is set
        /// true only where the Id matches, which leaves one highlighted vehicle when Ids are
        /// unique.
        /// </summary>
        private void SelectVehicle(VehicleModel vehicle)
        {  
            this.CanExecuteCommand = false;

            if (!vehicle.IsAvailable)
            {
                this.CanExecuteCommand = true;
                return;
            }

            foreach (var serviceVehicle in this.VehicleList)
            {
                serviceVehicle.IsSelected = serviceVehicle.Id == vehicle.Id;
            }

            this.selectedVehicle = vehicle;

            this.CanExecuteCommand = true;
        }

        /// <summary>
        /// Selection is cleared across every slot of every service in every group, so picking a
        /// slot under one service unselects a slot chosen earlier under another. The slot's
        /// ParentService becomes the service that gets submitted.
        /// </summary>
        private void SelectSlot(SlotModel selectedItem)
        {
            this.CanExecuteCommand = false;

            if (!selectedItem.IsAvailable)
            {
                this.CanExecuteCommand = true;
                return;
            }

            foreach (var group in this.ServiceList)
            {
                foreach (var service in group)
                {
                    foreach (var slot in service.Slots)
                    {
                        slot.IsSelected = slot.Id == selectedItem.Id;
                    }
                }
            }

            this.selectedSlot = selectedItem;
            this.selectedService = selectedItem.ParentService;

            this.CanExecuteCommand = true;
        }
        #endregion

        #region Observable Propreties
        public List<IGrouping<string, AvailableServiceModel>> ServiceList
        {
            get { return this.serviceList; }
            set { this.SetProperty(ref this.serviceList, value); }
        }

        public List<VehicleModel> VehicleList
        {
            get { return this.vehicleList; }
            set { this.SetProperty(ref this.vehicleList, value); }
        }

        public List<SlotModel> SlotList
        {
            get { return this.slotList; }
            set { this.SetProperty(ref this.slotList, value); }
        }
        #endregion

        /// <summary>
        /// Runs on each navigation to the page and replaces both lists, but the private selection
        /// fields keep their previous values.
        /// </summary>
        public async override void OnNavigatedTo(INavigationParameters parameters)
        {
            base.OnNavigatedTo(parameters);

            // test for driver profile
            var profile = await SharedApp.AccountsService.GetDriverProfile();
            // Without a driver profile the user is sent to MainPage, and nothing is loaded or
            // enabled.
            if (profile == null)
            {
                await this.NavigationService.NavigateAsync("PrismNavigationPage/MainPage", useModalNavigation: true, animated: false);
                return;
            }

            var driverServices = await NorviRiaDispatchService.GetServicesForDriverAsync();
            if (driverServices != null)
            {
                // Groups are keyed and sorted by Service.Name; if Services is null, ServiceList
                // keeps its previous value.
                var sortedServices = driverServices.Services?
                    .GroupBy(a => a.Service.Name)
                    .OrderBy(x => x.Key);
                if (sortedServices != null)
                {
                    this.ServiceList = sortedServices.ToList();
                }

                // The key !IsAvailable is false for available vehicles, so they sort first, then
                // by MakeAndModel. For example, an available Volvo, an unavailable Audi and an
                // available Audi come out as Audi, Volvo, then the unavailable Audi. If Vehicles
                // is null, VehicleList is set to null.
                this.VehicleList = driverServices.Vehicles?
                    .OrderBy(x => !x.IsAvailable)
                    .ThenBy(v => v.MakeAndModel)
                    .ToList();
            }

            this.CanExecuteCommand = true;
        }
    }
}
