/*
 * Tests active expiry: with ActiveExpired on and a 20 ms polling interval, entries past their
 * one-minute timeout disappear without any call touching the cache, and a failure during the scan
 * reaches the exception policy.
 */
namespace Acme.Wattle.Caching.Tests;

public class MemoryCacheActiveTests
{
	private readonly TestContext  m_context = new();

	private DefaultMemoryCacheSlim<string, int> NewCache()
		=> new(m_context, TestContext.Enabled(s =>
		{
			s.ActiveExpired.Value     = true;
			s.PollingInterval.Value   = TimeSpan.FromMilliseconds(20);
			s.ExpirationTimeout.Value = TimeSpan.FromMinutes(1);
		}), "active");

	[Fact]
	public void IdleCacheDropsExpiredEntriesOnItsOwn()
	{
		using var cache = NewCache();
		cache.Add(1, "one");
		cache.Add(2, "two");

		// This moves two minutes past the one-minute timeout with no read afterwards, so only the
		// background scan can remove the entries, and the results are polled.
		m_context.Time.Advance(TimeSpan.FromMinutes(2));

		Assert.True(TestContext.Poll(() => cache.Count == 0));
		Assert.True(TestContext.Poll(() => cache.InfrastructureMonitor.GetSnapShot().CountRemovedAsExpired == 2));
		Assert.True(cache.InfrastructureMonitor.GetSnapShot().CountActiveStartScanForExpiredItems > 0);
	}

	[Fact]
	public void ErrorInTheScanGoesToTheExceptionPolicy()
	{
		using var cache = NewCache();
		var failure = new InvalidOperationException("clock failed");

		m_context.Time.Failure = failure;

		Assert.True(TestContext.Poll(() => m_context.Policy.Exceptions.Contains(failure)));
	}
}
