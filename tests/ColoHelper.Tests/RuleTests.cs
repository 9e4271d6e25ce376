/*
 * Checks the timing and matching rules behind the jobs: which names count in which arena, when
 * alerts fire, when a run ends or is not resumed, and that simulate yields to a real run.
 */
using Xunit;

namespace ColoHelper.Tests
{
	// The rules that the jobs rest on.
	public class RuleTests : Play
	{
		[Fact]
		public void otherNamesMatchOnlyWithinCurrentArena()
		{
			Assert.DoesNotContain("Arena", play("/colo start", "monster Mosswart Scavenger", 1500, ""));
			Assert.EndsWith("  Arena 6 (200K, Contender) [Wheat]\n"
				+ "  Arena 6: Mosswart Swamp Lord, Mosswart\n    Scavenger, Mosswart Scrounger [WhiteSmoke]\n"
				+ "  Arena 6: Bokrok Lugian, War Mattekar, Gotrok\n    Juggernaut [WhiteSmoke]\n",
				play("/colo start", "portal 11600221", "monster Mosswart Scavenger", 1500, ""));
		}

		[Fact]
		public void alertsOnlyOnWholeMinutesUnderTenAndHalfMinutesUnderFive()
		{
			// 601.5 and 571.5 cross 10:00 and 09:30, and neither alerts. 271.5 crosses 04:30,
			// which does.
			saveRun(601.5);
			Assert.DoesNotContain("TIME REMAINING", play(2500));
			saveRun(571.5);
			Assert.DoesNotContain("TIME REMAINING", play(2500));
			saveRun(271.5);
			Assert.Contains("[chat 6] [ColoHelper] TIME REMAINING: 04:30\n", play(2500));
		}

		[Fact]
		public void runEndsHundredSecondsPastTheHour()
		{
			// From 1.5, the clock passes 00:00 with an alert. After 103 seconds the run has ended,
			// so a new start shows 59:58.
			saveRun(1.5);
			string output = play(103000, "/colo start", 1500, "");
			Assert.Contains("TIME REMAINING: 00:00\n", output);
			Assert.EndsWith("HUD, height 20:\n  59:58 [WhiteSmoke]\n", output);
		}

		[Fact]
		public void activeRunIgnoresSimulate()
		{
			Assert.EndsWith("HUD, height 20:\n  59:58 [WhiteSmoke]\n", play("/colo start", "/colo simulate", 1500, ""));
		}

		[Fact]
		public void runOverAnHourOldIsNotResumedAndSavedAsZero()
		{
			// A saved value of -1 is not resumed: no HUD opens, and 0 is saved in its place.
			saveRun(-1);
			Assert.Equal("HUD: none open\n", play());
			Assert.Equal(0, savedRun());
		}
	}
}
