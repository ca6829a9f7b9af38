/*
 * Edits the alert subscriptions held on a repository server. Repository connects through its own
 * view model, and when it reports IsConnected the subscriptions are loaded, or cleared if the
 * server does not allow alerts. The loaded model collection _alerts is wrapped in a
 * SyncedObservableCollection that pairs each AlertSubscription with an AlertSubscriptionViewModel.
 * Add and Delete edit that collection and SelectedSubscription. AcceptEdit commits each
 * subscription view model and then writes _alerts back to the server, blocking until the write
 * completes.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using TalmeVio.Model.Subscriptions;
using TalmeVio.ViewModel.ViewModels.Subscriptions;
using TalmeVio.Extensions;

namespace TalmeVio.ViewModel.ViewModels
{
    public class ManageSubscriptionsViewModel : ViewModelBase
    {
        private SyncedObservableCollection<AlertSubscription, AlertSubscriptionViewModel> _subscriptions;
        private bool _canSubscribeToAlerts;
        private AlertSubscriptionCollection? _alerts;
        private AlertSubscriptionViewModel? _selectedSubscription;

        public ManageSubscriptionsViewModel(ApplicationContext ctx)
            : base(ctx)
        {
            Repository = new RepositoryViewModel(ctx);
            // Only non-Sharepoint repositories can be chosen here.
            Repository.CanUseSharepoint = false;

            Repository.PropertyChanged += Repository_PropertyChanged;

            Add = new RelayCommand((_) => OnAdd());
            // Delete is enabled only while something is selected, which OnDelete relies on.
            Delete = new RelayCommand((_) => OnDelete(), (_) => HasSelectedSubscription);
        }

        public override void AcceptEdit()
        {
            base.AcceptEdit();

            // Nothing is sent when the list was never loaded or the repository is not connected.
            if (Subscriptions is not null && Repository.IsConnected)
            {
                foreach (AlertSubscriptionViewModel sub in Subscriptions)
                {
                    sub.AcceptEdit();
                }

                // _alerts is assigned and cleared together with Subscriptions in
                // UpdateAlertsAsync, so it is loaded whenever the check above passes.
                _ctx.Repository.UpdateAlertSubscriptionsAsync(Repository.ServerAddress, Repository.IsSharepoint, _alerts!).Wait();
            }
        }

        private void OnAdd()
        {
            if (Subscriptions is null)
            {
                return;
            }

            AlertSubscription newSub = new AlertSubscription { SubscriptionId = -1 };
            // The predicate accepts a candidate name only if no current subscription already uses
            // it, so repeated Adds get distinct names.
            newSub.Name = "Subscription".GetNextUniqueOrdinal(null, (n) => !Subscriptions.Any((sb) => sb.Name == n));
            // Add on the synced collection returns the view model it created for the new model,
            // which becomes the selection.
            SelectedSubscription = Subscriptions.Add(newSub);
        }

        private void OnDelete()
        {
            Subscriptions.Remove(SelectedSubscription);
            SelectedSubscription = null;
        }

        /// <summary>
        /// An async void event handler, so loading starts on every switch of IsConnected to true
        /// and its exceptions are not returned to the caller that raised the event.
        /// </summary>
        private async void Repository_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "IsConnected" && Repository.IsConnected)
            {
                // Awaits the load so the list is filled once the server responds.
                await UpdateAlertsAsync();
            }
        }

        public SyncedObservableCollection<AlertSubscription, AlertSubscriptionViewModel> Subscriptions
        {
            get => _subscriptions;
            private set
            {
                if (Subscriptions != value)
                {
                    _subscriptions = value;
                    OnPropertyChanged("Subscriptions");
                }
            }
        }

        public bool CanSubscribeToAlerts
        {
            get => _canSubscribeToAlerts;
            set
            {
                if (_canSubscribeToAlerts != value)
                {
                    _canSubscribeToAlerts = value;
                    OnPropertyChanged("CanSubscribeToAlerts");
                }
            }
        }

        private async Task UpdateAlertsAsync()
        {
            if (await _ctx.Repository.CanSubscribeToAlerts(Repository.ServerAddress))
            {
                // Try to load the alerts associated with this connector
                _alerts = await _ctx.Repository.GetAlertSubscriptionsAsync(Repository.ServerAddress, Repository.IsSharepoint);

                // The two lambdas convert a model into a new view model bound to the current
                // server address, and a view model back into its model.
                Subscriptions = new SyncedObservableCollection<AlertSubscription, AlertSubscriptionViewModel>(
                    _alerts,
                    (m) => new AlertSubscriptionViewModel(_ctx, m, Repository.ServerAddress),
                    (vm) => vm.AlertSubscription
                );

                // Raised so that listeners re-read the selection state after the list is replaced.
                OnPropertyChanged("HasSelectedSubscription");

                CanSubscribeToAlerts = true;
            }
            else
            {
                // The existing list is cleared when the server does not allow alert
                // subscriptions.
                SelectedSubscription = null;
                _alerts = null;
                // Set to null despite the non-nullable type. OnAdd and AcceptEdit check for null
                // before using the list.
                Subscriptions = null!;
                CanSubscribeToAlerts = false;
            }
        }

        public AlertSubscriptionViewModel? SelectedSubscription
        {
            get => _selectedSubscription;
            set
            {
                if (SelectedSubscription != value)
                {
                    _selectedSubscription = value;
                    OnPropertyChanged("SelectedSubscription");
                    OnPropertyChanged("HasSelectedSubscription");
                }
            }
        }

        /// <summary>
        /// Drives the Delete command's can-execute check.
        /// </summary>
        public bool HasSelectedSubscription => SelectedSubscription != null;

        public RepositoryViewModel Repository { get; private set; }

        public ICommand Add { get; set; }

        public ICommand Delete { get; set; }
    }
}
