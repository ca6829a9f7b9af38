/*
 * Checks how MemberSetViewModel.OnDroppedOn reorders the sibling collection that all three set
 * view models share.
 */
using System.Collections.ObjectModel;
using Serilog;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Features;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.ViewModels;
using Xunit;

namespace TalmeVio.Tests.ViewModel
{
	public class SetFunctionDropTests
	{
		[Fact]
		public void ALaterSetDroppedOnTheLeftEdgeOfAnEarlierSiblingMovesInFrontOfIt()
		{
			var logger = new TalmeVioLogger(new LoggerConfiguration().CreateLogger());
			var ctx = new ApplicationContext(null, null, null, null, null, logger, new LaunchDarklyFeatureService(null));
			var sets = new ObservableCollection<MemberSetViewModel>();
			for (int i = 0; i < 3; i++)
				sets.Add(new MemberSetViewModel(ctx, new MemberSet(), sets, null, null));
			var a = sets[0];
			var b = sets[1];
			var c = sets[2];

			// Dropping c on a's left edge takes c out of third place and inserts it at a's index
			// 0, leaving the order c, a, b.
			a.OnDroppedOn(c, EdgeDropLocationType.Left);

			Assert.Equal(new[] { c, a, b }, sets);
		}
	}
}
