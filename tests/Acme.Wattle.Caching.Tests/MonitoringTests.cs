/*
 * Checks that a cache's monitor reports its counters, uptime and settings from the test clock,
 * both as snapshot properties and under the well-known value keys this alias names. It also checks
 * that a cache with an update policy exposes its lock pool's monitor and times each add.
 */
using Values = Acme.Wattle.Infrastructures.Monitors.WellknownSnapShotInfrastructureMonitorValues.BaseMemoryCache;

namespace Acme.Wattle.Caching.Tests;

public class MonitoringTests
{
	/// <summary>
	/// xUnit builds a new class instance for each test, so each test gets its own clock and
	/// exception policy.
	/// </summary>
	private readonly TestContext  m_context = new();

	[Fact]
	public void SnapshotCarriesCountersWellKnownValuesAndSettings()
	{
		using var cache = new DefaultMemoryCacheSlim<string, int>(m_context, TestContext.Enabled(), "slim", "numbers");
		cache.Add(1, "one");
		cache.TryGet(1, out _);
		cache.Exists(2);
		// Only the test clock moves, so the Uptime below is exactly these 30 seconds.
		m_context.Time.Advance(TimeSpan.FromSeconds(30));

		var snapshot = cache.InfrastructureMonitor.GetSnapShot();
		Assert.Same(cache.InfrastructureMonitor, snapshot.Monitor);
		Assert.Equal("numbers", snapshot.Monitor.Description);
		Assert.Equal(m_context.Time.Now, snapshot.Now);
		Assert.Equal(TimeSpan.FromSeconds(30), snapshot.Uptime);
		// Add stores identity 1. TryGet(1) then hits and Exists(2) misses, giving two finds, one
		// found and one not found.
		Assert.Equal((1L, 2L, 1L, 1L, 1L), (snapshot.Count, snapshot.CountFind, snapshot.CountFound, snapshot.CountNotFound, snapshot.CountAdded));
		Assert.Equal(2L, snapshot.Values[Values.CountFind]);
		Assert.Equal(true, snapshot.Values[Values.Enabled]);
		Assert.Equal(snapshot.Settings, snapshot.Values[Values.Settings]);
		Assert.Contains("Максимальное количество элементов: Нет ограничений.", snapshot.Settings);
		Assert.Contains("Политика удаления элемента: По времени.", snapshot.Settings);
		Assert.Contains("\"ExpirationMode\": {" + Environment.NewLine + "    \"Value\": \"Sliding\"", snapshot.Settings);
	}

	[Fact]
	public void UpdatePolicyMonitorHoldsTheLockPoolAndTimesTheAdds()
	{
		var locks = new TestLocksPool();
		using var cache = new TextCache(m_context, TestContext.Enabled(), locks);
		cache.Add("a", "alpha");
		cache.Add("b", "beta");

		var snapshot = cache.InfrastructureMonitor.GetSnapShot();
		Assert.Contains(locks.InfrastructureMonitor, cache.InfrastructureMonitor.SubMonitors);
		// Each of the two Adds records one duration, and neither add was refused.
		Assert.Equal(2, snapshot.TimeAdded.Count);
		Assert.Equal(0, snapshot.TimeNotAdded.Count);
		Assert.Equal(snapshot.TimeAdded, snapshot.Values[Values.TimeAdded]);
		// No hot-objects cache was passed to TextCache, so it has no monitor for one.
		Assert.Null(cache.InfrastructureMonitor.InfrastructureMonitorHotCache);
	}
}
