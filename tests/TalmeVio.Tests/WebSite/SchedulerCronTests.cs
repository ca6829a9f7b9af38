using System;
using Serilog;
using TalmeVio.Web.Site.Scheduler;
using Xunit;

namespace TalmeVio.Tests.WebSite {
  public class SchedulerCronTests {
    [Theory]
    [InlineData("0 0 1 ? * MON", 2, 0, "0 0 23 ? * MON")]
    [InlineData("0 0 * * * ?", 2, 0, "0 0 * * * ?")]
    public void AScheduledHourMovesFromTheUsersTimeZoneToTheServersRoundTheClock(string cron, int userHours, int serverHours, string expected) {
      // The site registers its logger at start; the scheduler takes it when first used.
      ServiceProvider.RegisterSingleton(new TalmeVioLogger(new LoggerConfiguration().CreateLogger()));
      Assert.Equal(expected, SchedulerController.SwitchCronTimezone(cron, TimeSpan.FromHours(userHours), TimeSpan.FromHours(serverHours)));
    }
  }
}
