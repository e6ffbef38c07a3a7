/*
 * Calls the agent's private CheckSchedule by reflection on a new service, with a recipient built
 * by AgentTests.Recepient. The tests cover the day range, the hour range and the parse failure for
 * non-numeric hours. They also check that GetAllMessages joins an exception chain with one message
 * per line.
 */
using System;
using System.Reflection;
using Xunit;

namespace RalnoVel.CL.Tests
{
	public class ScheduleTests
	{
		static bool CheckSchedule(string daysFrom, string daysTo, string hrsFrom, string hrsTo)
		{
			MethodInfo method = typeof(NewrolertAgentService).GetMethod("CheckSchedule", BindingFlags.NonPublic | BindingFlags.Instance);
			return (bool)method.Invoke(new NewrolertAgentService(), new object[] { AgentTests.Recepient("1", daysFrom, daysTo, hrsFrom, hrsTo) });
		}

		static string DayName(DayOfWeek day)
		{
			// For example, Wednesday becomes "WED".
			return day.ToString().Substring(0, 3).ToUpperInvariant();
		}

		[Fact]
		public void CheckSchedule_MatchesTheDaysRangeHoldingToday()
		{
			DayOfWeek today = DateTime.Today.DayOfWeek;
			Assert.True(CheckSchedule("ALL", "", "ANY", ""));
			Assert.True(CheckSchedule(DayName(today), "SAT", "ANY", ""));
			Assert.True(CheckSchedule(DayName(today), DayName(today), "ANY", ""));
			// On Saturday, today + 1 is (DayOfWeek)7, whose ToString is "7", and Substring(0, 3)
			// would throw. So that day uses MON to FRI instead.
			if (today == DayOfWeek.Saturday)
			{
				Assert.False(CheckSchedule("MON", "FRI", "ANY", ""));
			}
			else
			{
				Assert.False(CheckSchedule(DayName(today + 1), "SAT", "ANY", ""));
			}
		}

		[Fact]
		public void CheckSchedule_MatchesFromHrsFromUpToButNotIncludingHrsTo()
		{
			int hour = DateTime.Now.Hour;
			// The hours are taken as a range from HrsFrom up to but not including HrsTo. At 14,
			// "14" to "15" matches and "13" to "14" does not.
			Assert.True(CheckSchedule("ALL", "", hour.ToString(), (hour + 1).ToString()));
			Assert.False(CheckSchedule("ALL", "", (hour - 1).ToString(), hour.ToString()));
			// Method.Invoke wraps the FormatException in a TargetInvocationException, so the inner
			// exception is the one checked.
			Exception ex = Assert.Throws<TargetInvocationException>(() => CheckSchedule("ALL", "", "9am", ""));
			Assert.IsType<FormatException>(ex.InnerException);
		}

		[Fact]
		public void GetAllMessages_GivesEachMessageOfTheChainOnALine()
		{
			Exception ex = new Exception("outer", new InvalidOperationException("inner"));
			Assert.Equal("outer" + Environment.NewLine + "inner", ex.GetAllMessages());
		}
	}
}
