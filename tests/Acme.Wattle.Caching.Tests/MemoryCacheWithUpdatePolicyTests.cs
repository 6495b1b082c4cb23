/*
 * Tests the update-policy cache through a TextCache built on TestContext and a TestLocksPool. The
 * cases cover the select result deciding what an update keeps, and Remove, expiry or a busy lock
 * leaving an identity suspect until the next add, with lookups counted in CountNotFoundAsSuspect.
 * They also cover an add over an expired, not yet scanned entry keeping the new value, a
 * hot-objects cache returning one decoded object on repeated reads, and the rejection of
 * out-of-range constructor arguments.
 */
namespace Acme.Wattle.Caching.Tests;

public class MemoryCacheWithUpdatePolicyTests
{
	private readonly TestContext    m_context = new();
	private readonly TestLocksPool  m_locks   = new();

	[Theory]
	[InlineData(MemoryCacheSelectObjectResult.New, "new")]
	[InlineData(MemoryCacheSelectObjectResult.Existing, "old")]
	[InlineData(MemoryCacheSelectObjectResult.RemoveExisting, null)]
	public void SelectObjectDecidesWhatAnUpdateKeeps(MemoryCacheSelectObjectResult select, string? expected)
	{
		// Select fixes the outcome of comparing old with new for the second Add.
		using var cache = new TextCache(m_context, TestContext.Enabled(), m_locks) { Select = select };
		cache.Add("k", "old");
		cache.Add("k", "new");

		Assert.Equal(expected is not null, cache.TryGet("k", out var found));
		Assert.Equal(expected, found);
		var snapshot = cache.InfrastructureMonitor.GetSnapShot();
		// Only New writes the second value, giving CountAdded 2; Existing keeps "old" and
		// RemoveExisting leaves nothing, each with 1.
		Assert.Equal(select == MemoryCacheSelectObjectResult.New ? 2 : 1, snapshot.CountAdded);
		Assert.Equal(0, snapshot.CountNotFoundAsSuspect);
	}

	[Fact]
	public void RemoveMakesTheIdentitySuspectUntilTheNextAdd()
	{
		using var cache = new TextCache(m_context, TestContext.Enabled(), m_locks);
		cache.Add("k", "one");
		cache.Remove("k");

		Assert.False(cache.Exists("k"));
		Assert.False(cache.TryGet("k", out _));
		// Both the Exists and the TryGet hit the suspect identity, hence 2.
		Assert.Equal(2, cache.InfrastructureMonitor.GetSnapShot().CountNotFoundAsSuspect);

		cache.Add("k", "two");
		Assert.True(cache.TryGet("k", out var found));
		Assert.Equal("two", found);
	}

	[Fact]
	public void ExpiryMakesTheIdentitySuspect()
	{
		using var cache = new TextCache(m_context, TestContext.Enabled(s => s.ExpirationTimeout.Value = TimeSpan.FromMinutes(1)), m_locks);
		cache.Add("k", "one");
		m_context.Time.Advance(TimeSpan.FromMinutes(2));

		Assert.False(cache.TryGet("k", out _));
		// The suspect count becomes 1 only once the expiry is handled in the background, so it is
		// polled.
		Assert.True(TestContext.Poll(() => cache.InfrastructureMonitor.GetSnapShot().CountSuspectIdentities == 1));
		Assert.False(cache.Exists("k"));
		var snapshot = cache.InfrastructureMonitor.GetSnapShot();
		Assert.Equal(1, snapshot.CountRemovedAsExpired);
		Assert.Equal(1, snapshot.CountNotFoundAsSuspect);
	}

	[Fact]
	public void AddOverAnUnscannedExpiredEntryKeepsTheNewOne()
	{
		using var cache = new TextCache(m_context, TestContext.Enabled(s => s.ExpirationTimeout.Value = TimeSpan.FromMinutes(1)), m_locks);
		cache.Add("k", "one");
		m_context.Time.Advance(TimeSpan.FromMinutes(2));
		cache.Add("k", "two");

		// The scan removes and counts the expired "one", yet the newer "two" stays readable and
		// the identity is not left suspect.
		Assert.True(TestContext.Poll(() => cache.InfrastructureMonitor.GetSnapShot().CountRemovedAsExpired == 1));
		Thread.Sleep(100);
		Assert.True(cache.TryGet("k", out var found));
		Assert.Equal("two", found);
		Assert.Equal(0, cache.InfrastructureMonitor.GetSnapShot().CountSuspectIdentities);
	}

	[Fact]
	public void BusyLockDropsTheEntryAndLeavesTheIdentitySuspect()
	{
		using var cache = new TextCache(m_context, TestContext.Enabled(), m_locks);
		cache.Add("k", "one");
		// Holding the identity's lock from outside makes the cache's own attempt fail during the
		// second Add.
		using (var held = m_locks.GetLock("k"))
		{
			Assert.True(held.TryEnter());
			cache.Add("k", "two");
		}

		// The failed lock drops the old entry too, leaving the cache empty, and the attempt's
		// duration is recorded once in TimeNotAddedByLock.
		Assert.False(cache.TryGet("k", out _));
		Assert.Equal(0, cache.Count);
		var snapshot = cache.InfrastructureMonitor.GetSnapShot();
		Assert.Equal(1, snapshot.CountNotAddedByLock);
		Assert.Equal(1, snapshot.CountNotFoundAsSuspect);
		Assert.Equal(1, snapshot.TimeNotAddedByLock.Count);
	}

	[Fact]
	public void HotObjectsCacheReusesTheDecodedObject()
	{
		var hot = new DefaultMemoryCacheSlim<MemoryEntry<string>, string>(m_context, TestContext.Enabled(), "hot");
		using var cache = new TextCache(m_context, TestContext.Enabled(), m_locks, hotObjectsCache: hot);
		using var plain = new TextCache(m_context, TestContext.Enabled(), m_locks);
		cache.Add("k", "one");
		plain.Add("k", "one");

		Assert.True(cache.TryGet("k", out var first));
		Assert.True(cache.TryGet("k", out var second));
		// Both reads are found in the hot cache, giving CountFound 2, and they return the same
		// object.
		Assert.Same(first, second);
		Assert.Equal(2, cache.InfrastructureMonitor.InfrastructureMonitorHotCache!.GetSnapShot().CountFound);
		Assert.True(plain.TryGet("k", out var decoded));
		Assert.True(plain.TryGet("k", out var decodedAgain));
		// Without a hot cache the two reads return different string objects.
		Assert.NotSame(decoded, decodedAgain);
	}

	[Fact]
	public void ConstructorRejectsOutOfRangeArguments()
	{
		var settings = TestContext.Enabled();

		// A suspect-identity timeout of 0 seconds and a negative statistics step are each refused,
		// named by their parameter.
		Assert.Equal("suspectIdentitiesExpirationTimeoutSeconds",
			Assert.Throws<ArgumentOutOfRangeException>(() => new TextCache(m_context, settings, m_locks, 0)).ParamName);
		Assert.Equal("timeStatisticsStep",
			Assert.Throws<ArgumentOutOfRangeException>(() => new TextCache(m_context, settings, m_locks, 1, TimeSpan.FromSeconds(-1))).ParamName);
	}
}
