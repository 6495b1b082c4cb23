/*
 * Tests a cache that keeps strings as UTF-8 bytes. A read decodes them back to the same text.
 * FoundBehavior Remove lets a hit be taken once. A disabled cache stores nothing but still counts
 * the attempted add and the miss.
 */
using System.Text;

namespace Acme.Wattle.Caching.Tests;

public class MemoryCacheSlimBinaryTests
{
	private readonly TestContext  m_context = new();

	[Fact]
	public void BinaryCacheStoresBytesAndDecodesThemOnRead()
	{
		using var cache = new TextBinaryCache(m_context, TestContext.Enabled());
		cache.Add("greeting", "привет");

		Assert.True(cache.TryGet("greeting", out var text));
		Assert.Equal("привет", text);
		Assert.Equal(Encoding.UTF8.GetBytes("привет"), cache.LastDecoded);
	}

	[Fact]
	public void BinaryCacheTakesOnceInRemoveModeAndCountsWhenDisabled()
	{
		using var taking = new TextBinaryCache(m_context, TestContext.Enabled(s => s.FoundBehavior.Value = MemoryCacheSettings.FoundBehaviorMode.Remove));
		using var off    = new TextBinaryCache(m_context, new MemoryCacheSettings());
		taking.Add("a", "alpha");
		off.Add("a", "alpha");

		Assert.True(taking.Exists("a"));
		// Exists above did not take the entry; the first TryGet takes it, so the second one
		// misses.
		Assert.True(taking.TryGet("a", out _));
		Assert.False(taking.TryGet("a", out _));
		Assert.False(off.TryGet("a", out _));
		var snapshot = off.InfrastructureMonitor.GetSnapShot();
		Assert.Equal(1, snapshot.CountNotAdded);
		Assert.Equal(1, snapshot.CountNotFound);
		// The disabled cache never decodes anything, so LastDecoded stays null.
		Assert.Null(off.LastDecoded);
	}
}
