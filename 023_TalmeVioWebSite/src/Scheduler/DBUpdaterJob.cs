/*
 * Quartz job that, when the setting allows, compares the database version with the version the
 * updater script writer targets. It runs the update only when the database is older and logs both
 * versions before and after. Any exception is logged and swallowed, so the scheduler sees the run
 * as successful.
 */
using Quartz;
using System;
using System.Threading.Tasks;
using TalmeVio.Repository.Admin;
using TalmeVio.Web.Core;

namespace TalmeVio.Web.Site.Scheduler
{
    public class DBUpdaterJob : IJob
    {
		TalmeVio.TalmeVioLogger _logger;
        public DBUpdaterJob()
		{
			// The logger is resolved once per job instance from the global service provider.
			_logger = TalmeVio.ServiceProvider.Current.GetInstance<TalmeVio.TalmeVioLogger>();
		}

		public async Task Execute(IJobExecutionContext context)
        {
            if (!AppSettings.EnabledDBUpdaterJob)
                return;

            try
            {
                _logger.Information("In DBUpdaterJob");

                // A null or empty updater-specific connection string falls back to the main
                // repository connection string.
                string connectionString = string.IsNullOrEmpty(AppSettings.SQLRepositoryDBUpdaterConnectionString) ?
                    AppSettings.SQLRepositoryConnectionString : AppSettings.SQLRepositoryDBUpdaterConnectionString;

                DBUpdaterScriptWriter dbUpdaterWriter = new DBUpdaterScriptWriter();

                var currentDBVersion = SQLAdminController.GetDatabaseVersion(connectionString);
                var requiredDBVersion = dbUpdaterWriter.DatabaseVersion;

                _logger.Information("DBUpdater DBVersion: " + currentDBVersion.ToString());
                _logger.Information("DBUpdater Server Version: " + requiredDBVersion.ToString());

                if (currentDBVersion < requiredDBVersion)
                {
                    _logger.Warning("DBUpdater Running DB update");
                    dbUpdaterWriter.UpdateDatabase();
                    _logger.Warning("DBUpdater complete");

                    // Both versions are read again after the update so the log shows whether the
                    // database reached the required version.
                    currentDBVersion = SQLAdminController.GetDatabaseVersion(connectionString);
                    requiredDBVersion = dbUpdaterWriter.DatabaseVersion;

                    _logger.Warning("DBUpdater DBVersion: " + currentDBVersion.ToString());
                    _logger.Warning("DBUpdater Server Version: " + requiredDBVersion.ToString());
                }
            }
            catch (Exception e)
            {
                _logger.Error(e, "DBUpdaterJob Failed");
            }
        }
    }
}
