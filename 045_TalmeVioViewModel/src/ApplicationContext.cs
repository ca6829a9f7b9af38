/*
 * Gathers the services that view models share into one object: the data engine, the current
 * workbook, user settings, the repository, the license check, a logger and a feature service. The
 * constructor stores each service it is given. The logger and feature service fall back to
 * instances resolved from ServiceProvider.Current when they are not supplied. Only the workbook
 * can change after construction, and only through UpdateBook.
 */
using TalmeVio.Data;
using TalmeVio.Features;
using TalmeVio.Model;

namespace TalmeVio.ViewModel
{
    /// <summary>
    /// Holds the application-wide services shared by the view models.
    /// </summary>
    public class ApplicationContext
    {
        private readonly DataEngine _de;
        private Workbook _wb;
        private readonly IUserSettings _settings;
        private readonly IRepositoryService _repository;
        private readonly ILicenseCheck _licensecheck;
        private readonly ITalmeVioLogger _logger;
        private readonly ILaunchDarklyFeatureService _featureService;

        /// <summary>
        /// Static, so a single value is shared by every ApplicationContext rather than held per
        /// instance.
        /// </summary>
        public static bool LoadingDashboard { get; set; }

        public ApplicationContext(DataEngine de, Workbook workbook, IUserSettings settings, IRepositoryService repository, ILicenseCheck licensecheck, ITalmeVioLogger logger = null, ILaunchDarklyFeatureService features = null)
        {
            this._de = de;
            this._wb = workbook;
            this._settings = settings;
            this._repository = repository;
            this._licensecheck = licensecheck;
            // Resolution happens once, at construction, so the Logger property keeps returning
            // this instance.
            this._logger = logger ?? ServiceProvider.Current.GetInstance<ITalmeVioLogger>();
            this._featureService = features ?? ServiceProvider.Current.GetInstance<ILaunchDarklyFeatureService>();
        }

        public DataEngine DataEngine => this._de;

        public Workbook Workbook => this._wb;

        public IUserSettings Settings => this._settings;

        public IRepositoryService Repository => this._repository;

        public ILicenseCheck LicenseCheck => this._licensecheck;

        public ITalmeVioLogger Logger => this._logger;

        public ILaunchDarklyFeatureService FeatureService => this._featureService;

        /// <summary>
        /// The container the services are registered in (ServiceProvider's).
        /// </summary>
        public Autofac.ILifetimeScope IoC => ServiceProvider.Current.GetInstance<Autofac.ILifetimeScope>();

        /// <summary>
        /// Static like LoadingDashboard, so it is one process-wide value that no code in this class
        /// reads.
        /// </summary>
        public static bool IsWeb { get; set; }

        /// <summary>
        /// Replaces what Workbook returns to every holder of this context, while the other services
        /// stay as they were constructed.
        /// </summary>
        public void UpdateBook(Workbook book)
        {
            this._wb = book;
        }
    }
}
