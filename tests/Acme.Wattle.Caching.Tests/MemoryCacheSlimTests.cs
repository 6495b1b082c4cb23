/*
 * Tests the slim cache and the wrapper-keyed cache over settings from TestContext.Enabled, each
 * optionally changed by a delegate. The cases cover add, read, remove and dispose; the wrapper
 * stored under its identity; sliding and absolute expiry against the context's time source, moved
 * by Advance; the MaxItems limit with its fill factor; the Remove found behavior; and a disabled
 * cache that stores nothing but counts calls.
 */
namespace Acme.Wattle.Caching.Tests;

public class MemoryCacheSlimTests
{
	private readonly TestContext  m_context = new();

	private DefaultMemoryCacheSlim<string, int> NewCache(Action<MemoryCacheSettings>? change = null)
		=> new(m_context, TestContext.Enabled(change), "slim");

	[Fact]
	public void SlimCacheAddsReadsRemovesAndDisposes()
	{
		var cache = NewCache();
		cache.Add(1, "one");
		cache.Add(2, "two");

		Assert.True(cache.Enabled);
		Assert.Equal(2, cache.Count);
		Assert.True(cache.TryGet(2, out var two));
		Assert.Equal("two", two);
		Assert.False(cache.Exists(3));
		cache.Remove(1);
		Assert.False(cache.Exists(1));
		Assert.Equal(1, cache.Count);
		// A null instance is rejected with ArgumentNullException even under a new identity.
		Assert.Throws<ArgumentNullException>(() => cache.Add(3, null!));

		// After Dispose the cache reports itself disabled and empty, which is why this test does
		// not wrap it in using.
		cache.Dispose();
		Assert.False(cache.Enabled);
		Assert.Equal(0, cache.Count);
	}

	[Fact]
	public void CacheStoresTheWrapperUnderItsIdentity()
	{
		using var cache = new DefaultMemoryCache<string, int>(m_context, TestContext.Enabled(), "default");
		var item = new MemoryCacheObject<string, int>("seven", 7);
		cache.Add(item);

		Assert.True(cache.TryGet(7, out var found));
		Assert.Same(item, found);
		Assert.Equal("seven", found.Instance);
	}

	[Fact]
	public void SlidingExpiryIsRenewedByEachRead()
	{
		using var cache = NewCache(s => s.ExpirationTimeout.Value = TimeSpan.FromMinutes(5));
		cache.Add(1, "one");

		// Sliding expiry: the read at minute 4 moves the deadline to 9, so Exists at minute 8
		// still finds the entry. At minute 14 it is gone even if that Exists renewed it to 13.
		m_context.Time.Advance(TimeSpan.FromMinutes(4));
		Assert.True(cache.TryGet(1, out _));
		m_context.Time.Advance(TimeSpan.FromMinutes(4));
		Assert.True(cache.Exists(1));
		m_context.Time.Advance(TimeSpan.FromMinutes(6));
		Assert.False(cache.TryGet(1, out _));
	}

	[Fact]
	public void AbsoluteExpiryKeepsItsDeadlineWhateverTheReads()
	{
		using var cache = NewCache(s =>
		{
			s.ExpirationTimeout.Value = TimeSpan.FromMinutes(5);
			s.ExpirationMode.Value    = MemoryCacheSettings.ExpirationTimeoutMode.Absolute;
		});
		cache.Add(1, "one");

		// Absolute expiry: the deadline stays at minute 5 after the add, so the read at 4 does not
		// move it and the entry is gone at 6.
		m_context.Time.Advance(TimeSpan.FromMinutes(4));
		Assert.True(cache.TryGet(1, out _));
		m_context.Time.Advance(TimeSpan.FromMinutes(2));
		Assert.False(cache.TryGet(1, out _));
	}

	[Fact]
	public void MaxItemsRejectsAnAddPastTheLimitAndCompactsToTheFillFactor()
	{
		using var cache = NewCache(s =>
		{
			s.MaxItems.Value   = 2;
			s.FillFactor.Value = 50;
		});
		cache.Add(1, "one");
		cache.Add(2, "two");
		// The third add goes past MaxItems 2 and is missing afterwards, yet it counts as added.
		// Compaction to a 50 % fill factor later leaves 2 × 50 % = 1 item, so Count is polled.
		cache.Add(3, "three");

		Assert.False(cache.Exists(3));
		var snapshot = cache.InfrastructureMonitor.GetSnapShot();
		Assert.Equal(3, snapshot.CountAdd);
		Assert.Equal(3, snapshot.CountAdded);
		Assert.True(TestContext.Poll(() => cache.Count == 1));
	}

	[Fact]
	public void FoundBehaviorRemoveTakesAHitOnce()
	{
		using var cache = NewCache(s => s.FoundBehavior.Value = MemoryCacheSettings.FoundBehaviorMode.Remove);
		cache.Add(1, "one");

		Assert.True(cache.Exists(1));
		Assert.True(cache.TryGet(1, out var first));
		Assert.Equal("one", first);
		Assert.False(cache.TryGet(1, out _));
		// The single taken hit is counted as one removal.
		Assert.Equal(1, cache.InfrastructureMonitor.GetSnapShot().CountRemove);
	}

	[Fact]
	public void DisabledCacheStoresNothingButCountsEveryCall()
	{
		using var cache   = new DefaultMemoryCacheSlim<string, int>(m_context, new MemoryCacheSettings(), "off");
		using var wrapped = new DefaultMemoryCache<string, int>(m_context, new MemoryCacheSettings(), "off");
		cache.Add(1, "one");
		wrapped.Add(new MemoryCacheObject<string, int>("one", 1));

		Assert.False(cache.Enabled);
		Assert.False(cache.TryGet(1, out _));
		Assert.False(cache.Exists(1));
		Assert.False(wrapped.TryGet(1, out _));
		var snapshot = cache.InfrastructureMonitor.GetSnapShot();
		Assert.Equal(1, snapshot.CountAdd);
		Assert.Equal(1, snapshot.CountNotAdded);
		// There are two misses, the TryGet and the Exists on the slim cache; the wrapped cache
		// counts on its own monitor.
		Assert.Equal(2, snapshot.CountNotFound);
		Assert.False(snapshot.Enabled);
		// A disabled cache's settings text opens with "Отключено." followed by a line that
		// introduces the JSON of all settings.
		Assert.StartsWith("Отключено." + Environment.NewLine + "Все настройки в виде JSON:", snapshot.Settings);
		Assert.Equal(1, wrapped.InfrastructureMonitor.GetSnapShot().CountNotAdded);
	}
}
