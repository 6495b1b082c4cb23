/*
 * Checks that TimeStatisticsCollector sums up the added durations as a count, lowest, highest and
 * middle figure, and that a positive step drops figures older than the step.
 */
using Acme.Wattle.Primitives;

namespace Acme.Wattle.Caching.Tests;

public class TimeStatisticsCollectorTests
{
	[Fact]
	public void StatisticsSummariseTheDurations()
	{
		var collector = new TimeStatisticsCollector(TimeSpan.Zero);
		collector.AddTime(TimeSpan.FromMilliseconds(30));
		collector.AddTime(TimeSpan.FromMilliseconds(10));
		collector.AddTime(TimeSpan.FromMilliseconds(20));

		// Durations of 30, 10 and 20 ms give a count of 3, a lowest of 10, a highest of 30, and
		// 20.
		Assert.Equal(new TimeStatistics(3, TimeSpan.FromMilliseconds(10), TimeSpan.FromMilliseconds(30), TimeSpan.FromMilliseconds(20)),
			collector.GetStatistics());
	}

	[Fact]
	public void PositiveStepStartsTheFiguresAfresh()
	{
		var collector = new TimeStatisticsCollector(TimeSpan.FromMilliseconds(50));
		collector.AddTime(TimeSpan.FromSeconds(1));
		// Sleeping 100 ms, twice the 50 ms step, leaves only the 5 ms entry.
		Thread.Sleep(100);
		collector.AddTime(TimeSpan.FromMilliseconds(5));

		Assert.Equal(new TimeStatistics(1, TimeSpan.FromMilliseconds(5), TimeSpan.FromMilliseconds(5), TimeSpan.FromMilliseconds(5)),
			collector.GetStatistics());
	}
}
