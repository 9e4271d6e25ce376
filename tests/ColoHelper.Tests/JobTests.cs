/*
 * Drives the plugin through scripted sessions and checks the text they produce: HUD lines with
 * their colours, local chat lines, commands passed to the game, and the log file. Each test calls
 * play with a sequence of typed commands, game events and waits in milliseconds. Some tests first
 * seed a run with saveRun. Each test then asserts on the returned transcript, on what was saved,
 * or on what was logged.
 */
using System.IO;
using Xunit;

using VirindiViewService;

namespace ColoHelper.Tests
{
	// One test for each job of ../shared/jobs.md, in its order.
	public class JobTests : Play
	{
		/// <summary>
		/// This greeting is the only arbitrator line that starts a run, and only on chat 19. Other
		/// lines from the same speaker are just logged.
		/// </summary>
		const string GREETING = "<Tell:IIDString:0:Master Arbitrator>Master Arbitrator<\\Tell> says, \"Good Luck!\"";

		[Fact]
		public void loadMakesFolderAndUnloadSavesAndRemovesHud()
		{
			Assert.Contains("HUD, height 20:\n", play("/colo start"));
			Assert.True(Directory.Exists(FOLDER));
			Assert.True(File.Exists(settingsFile(NAME)));
			// No HUD is left open after play returns, so unloading removed the one that start had
			// shown.
			Assert.Empty(HudView.Open);
		}

		[Fact]
		public void loginResumesRunWithItsStartTime()
		{
			// A saved run of 3000.5 resumes at 50:00. Its start time is written back unchanged
			// rather than reset by login.
			saveRun(3000.5);
			double started = savedRun();
			Assert.StartsWith("HUD, height 20:\n  50:00 [WhiteSmoke]\n", play());
			Assert.Equal(started, savedRun());
		}

		[Fact]
		public void startCountsDownAndSecondStartKeepsClock()
		{
			// The final HUD reads 59:58, the same as one start followed by one 1500 ms wait, so
			// the second start did not reset the clock.
			Assert.EndsWith("HUD, height 20:\n  59:58 [WhiteSmoke]\n", play("/colo start", 1500, "/colo start"));
		}

		[Fact]
		public void leaderAlertsThroughChatParser()
		{
			saveRun(541.5);
			string output = play("/colo leader", 2500);
			// From 541.5, 2500 ms crosses 09:00. As leader, the alert goes to the game as a /f
			// command and is not shown as a chat line on channel 6.
			Assert.Contains("[to game] /f TIME REMAINING: 09:00\n", output);
			Assert.DoesNotContain("[chat 6]", output);
		}

		[Fact]
		public void stopEndsRunAndTimer()
		{
			// After stop, the clock stays at the last time shown, and a known monster no longer
			// adds an arena line.
			Assert.EndsWith("HUD, height 20:\n  59:58 [WhiteSmoke]\n", play("/colo start", 1500, "/colo stop", 1500, "monster Viamontian Hand"));
		}

		[Fact]
		public void clearRemovesHudEndsRunAndForgetsArena()
		{
			string output = play("/colo simulate", 1500, "/colo clear", "/colo start", 1500, "");
			// Clear closes the HUD before the next start opens a fresh one. No arena line follows,
			// so the simulated arena was forgotten.
			Assert.Contains("[WhiteSmoke]\nHUD: none open\nHUD, height 20:\n", output);
			Assert.EndsWith("HUD, height 20:\n  59:58 [WhiteSmoke]\n", output);
		}

		[Fact]
		public void simulateShowsArenaEightAfterSeven()
		{
			string output = play("/colo simulate", 1500, "");
			Assert.Contains("  06:5", output);
			// Long arena lines wrap onto an indented second line.
			Assert.EndsWith("  Arena 8 (18M, Warrior of the Seventh Circle) [Wheat]\n"
				+ "  Arena 8: Titanium Armoredillo, Kirit Zefir,\n    Infernal Zefir [WhiteSmoke]\n"
				+ "  Arena 8: Crystal Lord, Sentient Crystal Shard,\n    Crystal Shard Sentinel, Crystal Minion [WhiteSmoke]\n", output);
		}

		[Fact]
		public void triggerShowsArenaAndWaves()
		{
			Assert.EndsWith("  Arena 16 (281M, Master Gladiator) [Wheat]\n  Arena 16: Viamontian Hand [WhiteSmoke]\n  Arena 16: Swarm Demon [WhiteSmoke]\n",
				play("/colo start", "/colo trigger Viamontian Hand", 1500, ""));
		}

		[Fact]
		public void refreshMatchesMonstersInCharactersLandblock()
		{
			// The same monster matches nothing after portal 7 moves the character to another
			// landblock. It matches Arena 18 from the starting landblock.
			Assert.DoesNotContain("Arena", play("monster Tremendous Monouga", "portal 7", "/colo start", "/colo refresh", 1500, ""));
			Assert.EndsWith("  Arena 18 (328M, Titan) [Wheat]\n  Arena 18: Tremendous Monouga [WhiteSmoke]\n  Arena 18: Elite Guardian [WhiteSmoke]\n",
				play("monster Tremendous Monouga", "/colo start", "/colo refresh", 1500, ""));
		}

		[Fact]
		public void otherTypedTextGoesToGame()
		{
			string output = play("/colo start", "/f Good luck all");
			// Typed text other than /colo commands is forwarded to the game unchanged.
			Assert.Contains("[to game] /f Good luck all\n", output);
			Assert.DoesNotContain("[to game] /colo", output);
		}

		[Fact]
		public void arbitratorGreetingStartsRun()
		{
			string output = null;
			// Welcome is logged but starts nothing. Good Luck on chat 4 is neither logged nor
			// starts a run.
			string log = logged(() => output = play("Sample Tester", true, "chat 19 <Tell:IIDString:0:Master Arbitrator>Master Arbitrator<\\Tell> says, \"Welcome\"", "chat 4 " + GREETING));
			Assert.DoesNotContain("HUD, height", output);
			Assert.Contains("Arbitrator speaks: 19, 1, <Tell:IIDString:0:Master Arbitrator>Master Arbitrator<\\Tell> says, \"Welcome\"", log);
			Assert.DoesNotContain("Good Luck", log);
			Assert.Contains("HUD, height 20:\n", play("chat 19 " + GREETING));
		}

		[Fact]
		public void ticketStubStartsRunAsLeader()
		{
			// Changing the ticket stub starts a run. Just carrying it, with a saved run, makes
			// this character leader, so the 09:00 alert goes out as /f.
			Assert.EndsWith("HUD, height 20:\n  59:58 [WhiteSmoke]\n", play("item Colosseum Ticket Stub", "change Colosseum Ticket Stub", 1500, ""));
			saveRun(541.5);
			Assert.Contains("[to game] /f TIME REMAINING: 09:00\n", play("item Colosseum Ticket Stub", 2500));
		}

		[Fact]
		public void monstersSetArenaAndWavesButNpcsDoNot()
		{
			// An NPC with a monster's name sets no arena; only monster sightings do.
			Assert.DoesNotContain("Arena", play("/colo start", "npc Viamontian Hand", 1500, ""));
			Assert.EndsWith("  Arena 16 (281M, Master Gladiator) [Wheat]\n  Arena 16: Swarm Demon [WhiteSmoke]\n  Arena 17: Annihilator, Virindi Paradox [WhiteSmoke]\n",
				play("/colo start", "monster Viamontian Hand", "monster Swarm Demon", 1500, ""));
		}

		[Fact]
		public void portalSetsArenaByLandblock()
		{
			// Landblock 11600190 alone selects Arena 16, with no monster seen.
			Assert.EndsWith("  Arena 16 (281M, Master Gladiator) [Wheat]\n", play("/colo start", "portal 11600190", 1500, ""));
		}

		[Fact]
		public void countdownAlertsAndTurnsTomatoAtFiveMinutes()
		{
			// From 301.5, the HUD first shows 05:01. After 2800 ms, the 05:00 alert fires and the
			// HUD turns Tomato at 04:59.
			saveRun(301.5);
			string output = play(2800, "");
			Assert.StartsWith("HUD, height 20:\n  05:01 [WhiteSmoke]\n", output);
			Assert.Contains("[chat 6] [ColoHelper] TIME REMAINING: 05:00\n", output);
			Assert.EndsWith("  04:59 [Tomato]\n", output);
		}

		[Fact]
		public void logoffStopsRunAndShutdownSavesIt()
		{
			Assert.EndsWith("HUD, height 20:\n  59:58 [WhiteSmoke]\n", play("/colo start", "logoff", "/colo start", 1500, ""));
			// The second run was saved on shutdown, so the stored value lies within 60 of
			// PluginCore.NOW.
			Assert.InRange(PluginCore.NOW - savedRun(), 0, 60);
		}

		[Fact]
		public void errorsAndSampleTestersSightingsAreLogged()
		{
			string log = logged(() => play("Sample Tester", true, "/colo start", "npc Master Arbitrator", "monster Viamontian Hand", "portal 11600190"));
			Assert.Contains(" NPC found: Master Arbitrator ", log);
			Assert.Contains(" MONSTER found: Viamontian Hand ", log);
			Assert.Contains(" Sample Tester portaled to 11600190\n", log);
			// A character that is not the sample tester logs nothing for the same events.
			Assert.Equal(string.Empty, logged(() => play("/colo start", "npc Master Arbitrator", "monster Viamontian Hand", "portal 11600190")));

			// An unreadable settings file is logged as an error, and no HUD opens.
			File.WriteAllText(settingsFile(NAME), "not a settings file");
			string output = null;
			Assert.Contains(" ERROR ", logged(() => output = play()));
			Assert.Equal("HUD: none open\n", output);
		}

		[Fact]
		public void withoutViewServiceAlertsComeAsChat()
		{
			saveRun(541.5);
			// Without the view service there is no HUD, and the alert falls back to chat on
			// channel 6. After logoff, no alert comes at all.
			string output = play(NAME, false, "/colo start", 2500);
			Assert.DoesNotContain("HUD, height", output);
			Assert.Contains("[chat 6] [ColoHelper] TIME REMAINING: 09:00\n", output);
			saveRun(541.5);
			Assert.DoesNotContain("TIME REMAINING", play(NAME, false, "logoff", 2500));
		}
	}
}
