/*
 * Lets the user choose a tenant after connecting to a repository server. A RepositoryViewModel
 * with SharePoint turned off handles the connection, and each change of its IsConnected property
 * triggers a fresh fetch of the tenant list for its server address. The OK command is enabled only
 * while SelectedTenant is non-empty.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace TalmeVio.ViewModel.ViewModels
{
    public class LordanorTenantPickerViewModel : ViewModelBase
    {
        public LordanorTenantPickerViewModel(ApplicationContext ctx) : base(ctx)
        {
            Repository = new RepositoryViewModel(ctx);
            Repository.CanUseSharepoint = false;
            Repository.PropertyChanged += Repository_PropertyChanged;

            OK = new RelayCommand(_ => AcceptEdit(), _ => !string.IsNullOrEmpty(SelectedTenant));
        }

        private async void Repository_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Runs on any IsConnected change, a disconnect included, and replaces Tenants with the
            // newly fetched list.
            if (e.PropertyName == nameof(Repository.IsConnected))
            {
                Tenants = (await _ctx.Repository.GetTenantsAsync(Repository.ServerAddress, false)).ToList();
            }
        }

        private string _selectedTenant;
        public string SelectedTenant
        {
            get => _selectedTenant;
            set
            {
                if (_selectedTenant != value)
                {
                    _selectedTenant = value;
                    OnPropertyChanged(nameof(SelectedTenant));
                }
            }
        }

        private List<string> _tenants;
        public List<string> Tenants
        {
            get => _tenants;
            set
            {
                // Compared by reference, so assigning a new list always raises the change even
                // when its contents are the same.
                if (_tenants != value)
                {
                    _tenants = value;
                    OnPropertyChanged(nameof(Tenants));
                }
            }
        }

        public RepositoryViewModel Repository { get; private set; }
    }
}
