/*
 * Checks that actions created between BeginCompositeAction and EndCompositeAction form one undo
 * entry. Undo runs the commands' undo delegates last first, and redo reruns them in their first
 * order.
 */
using System.Collections.Generic;
using TalmeVio.Controller;
using Xunit;

namespace TalmeVio.Tests.Controller
{
	public class ActionCollectionTests
	{
		[Fact]
		public void CompositeActionIsUndoneInReverseOrderAndRedoneAsOneStep()
		{
			var log = new List<string>();
			var actions = new ActionCollection();

			actions.BeginCompositeAction("Add two items");
			actions.CreateAction("a").Commands.Add(new Command(() => log.Add("+a"), () => log.Add("-a")));
			actions.CreateAction("b").Commands.Add(new Command(() => log.Add("+b"), () => log.Add("-b")));
			actions.EndCompositeAction();
			actions.Undo();
			actions.Redo();

			// A count of one, not two, shows that both actions were folded into a single entry.
			Assert.Single(actions);
			Assert.Equal(new[] { "+a", "+b", "-b", "-a", "+a", "+b" }, log);
		}
	}
}
