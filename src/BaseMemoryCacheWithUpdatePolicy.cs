/*
 * Caches objects by TIdentity as serialized byte arrays in a MemoryCache, with an optional hot
 * cache of deserialized instances and a second cache of "suspect" identities that hides entries
 * whose stored state may be out of date. Writes go through DoAdd under a per-identity lock taken
 * with TryEnter, and a subclass-supplied DoSelectObject decides whether a new instance replaces,
 * removes or keeps the stored one. Reads check the suspect cache first, then the main cache, and
 * reuse a hot instance only if it was built from the very byte array now stored. Evictions,
 * explicit removals and lost lock races mark identities suspect for a fixed timeout, and the
 * expiry of a suspect mark purges the identity again. A nested monitor counts operations with
 * Interlocked and builds snapshots from the owner's private state.
 */
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Internal;
using Acme.Wattle.Caching.Interfaces;
using Acme.Wattle.Common.Exceptions;
using Acme.Wattle.Common.Interfaces;
using Acme.Wattle.DomainObjects.Interfaces;
using Acme.Wattle.Infrastructures.Interfaces.Monitors;
using Acme.Wattle.Infrastructures.Monitors;
using Acme.Wattle.Json;
using Acme.Wattle.Primitives;
using Acme.Wattle.Utils;

namespace Acme.Wattle.Caching;

/// <summary>
/// Base for typed caches: subclasses supply identity extraction, serialization in both directions
/// and the replace policy, while this class owns storage, locking, suspect tracking and statistics.
/// When settings disable the cache, every public member degrades to a counted miss or a no-op.
/// </summary>
public abstract class BaseMemoryCacheWithUpdatePolicy<TObject, TIdentity> : IMemoryCache<TObject, TIdentity>
{
	/// <summary>
	/// Holds serialized byte arrays keyed by identity. It is null when the cache is disabled, and
	/// every public path checks this before touching the other caches.
	/// </summary>
	private MemoryCache? m_memoryCache;

	private readonly ITimeService m_timeService;
	private readonly TimeSpan m_expirationTimeout;
	private readonly MemoryCacheSettings.ExpirationTimeoutMode m_expirationTimeoutMode;
	private readonly MemoryCacheSettings.FoundBehaviorMode m_foundBehavior;

	private readonly MemoryCacheOptions m_memoryCacheOptions;

	/// <summary>
	/// Per-identity locks, used only through non-blocking TryEnter, so a contended writer never
	/// waits.
	/// </summary>
	private ILocksPool<TIdentity>? m_locksPool;
	/// <summary>
	/// Optional store of deserialized instances paired with the exact byte array they came from;
	/// TryGet trusts an entry only while that array is still the one in the main cache.
	/// </summary>
	private IMemoryCacheSlim<MemoryEntry<TObject>, TIdentity>? m_hotObjectsCache;
	/// <summary>
	/// Lifetime of a suspect mark, counted absolutely from the moment the mark is written; it also
	/// sets the suspect cache's scan frequency.
	/// </summary>
	private readonly TimeSpan m_suspectIdentitiesExpirationTimeout;

	protected readonly InfrastructureMonitorMemoryCache m_memoryCacheInfrastructureMonitor;
	protected readonly MemoryCacheSettings m_memoryCacheSettings;

	/// <summary>
	/// Presence of a key means the identity is suspect: reads report a miss, and the next
	/// successful Add first clears the old value. The stored value is never read.
	/// </summary>
	private MemoryCache? m_memoryCacheSuspectIdentities;

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	protected BaseMemoryCacheWithUpdatePolicy(ITimeService timeService, MemoryCacheSettings settings,
		Guid id, string name, string description,
		ILocksPool<TIdentity> locksPool,
		IExceptionPolicy exceptionPolicy,
		int suspectIdentitiesExpirationTimeoutSeconds = 30, TimeSpan? timeStatisticsStep = default,
		IMemoryCacheSlim<MemoryEntry<TObject>, TIdentity>? hotObjectsCache = null)
	{
		ArgumentNullException.ThrowIfNull(timeService);
		ArgumentNullException.ThrowIfNull(settings);

		ArgumentNullException.ThrowIfNull(name);
		ArgumentNullException.ThrowIfNull(description);

		ArgumentNullException.ThrowIfNull(locksPool);
		ArgumentNullException.ThrowIfNull(exceptionPolicy);

		// The suspect timeout must be at least one second; the default of 30 hides a suspect
		// identity for 30 seconds.
		if (suspectIdentitiesExpirationTimeoutSeconds < 1)
		{
			ThrowsHelper.ThrowArgumentOutOfRangeException(nameof(suspectIdentitiesExpirationTimeoutSeconds));
			return;
		}

		// A null step compares as false here and passes, then becomes TimeSpan.Zero when the
		// monitor is built.
		if (timeStatisticsStep < TimeSpan.Zero)
		{
			ThrowsHelper.ThrowArgumentOutOfRangeException(nameof(timeStatisticsStep), timeStatisticsStep,
				"Интервал сбора статистики");
			return;
		}

		m_locksPool = locksPool;

		m_hotObjectsCache = hotObjectsCache;

		m_timeService = timeService;

		m_memoryCacheSettings = settings;

		// When disabled, the caches and options stay null and the expiration fields keep their
		// defaults; Enabled and all operations key off m_memoryCache being null.
		if (m_memoryCacheSettings.Enabled!.Value)
		{
			m_memoryCacheOptions = new MemoryCacheOptions();
			if (m_memoryCacheSettings.PollingInterval is { Value: not null })
				m_memoryCacheOptions.ExpirationScanFrequency = m_memoryCacheSettings.PollingInterval.Value.Value;

			// Entries are given size 1 when a limit is set, so MaxItems is a count of entries. The
			// compaction share comes from FillFactor: with FillFactor 80, (100 - 80) / 100 = 0.2,
			// so compaction removes 20% of entries.
			m_memoryCacheOptions.SizeLimit = m_memoryCacheSettings.MaxItems.Value;
			m_memoryCacheOptions.CompactionPercentage = (100d - m_memoryCacheSettings.FillFactor.Value) / 100d;
			// The clock is built on the same time service that the absolute deadlines in
			// DoGetMemoryCacheEntryOptions and DoAddSuspectIdentity read, so cache time and
			// deadlines agree.
			m_memoryCacheOptions.Clock = new SystemClock(m_timeService);

			// MemoryCacheActive is chosen when ActiveExpired is set; it also takes the exception
			// policy and exposes the scan counter that the monitor snapshot reads.
			if (m_memoryCacheSettings.ActiveExpired.Value)
			{
				m_memoryCache = new MemoryCacheActive(m_memoryCacheOptions, exceptionPolicy);
			}
			else
			{
				m_memoryCache = new MemoryCache(m_memoryCacheOptions);
			}

			m_expirationTimeoutMode = m_memoryCacheSettings.ExpirationMode.Value;
			m_expirationTimeout = m_memoryCacheSettings.ExpirationTimeout.Value;
			m_foundBehavior = m_memoryCacheSettings.FoundBehavior.Value;

			// The suspect cache gets its own options with the same size limit and compaction
			// share, and it is always a MemoryCacheActive scanned once per suspect timeout.
			var options = new MemoryCacheOptions();
			m_suspectIdentitiesExpirationTimeout = TimeSpan.FromSeconds(suspectIdentitiesExpirationTimeoutSeconds);
			options.ExpirationScanFrequency = m_suspectIdentitiesExpirationTimeout;
			options.SizeLimit = m_memoryCacheSettings.MaxItems.Value;
			options.CompactionPercentage = (100d - m_memoryCacheSettings.FillFactor.Value) / 100d;
			options.Clock = new SystemClock(m_timeService);

			m_memoryCacheSuspectIdentities = new MemoryCacheActive(options, exceptionPolicy);
		}

		// The monitor is created even when the cache is disabled, so counters and snapshots still
		// work; the lock pool's monitor is attached as its child.
		m_memoryCacheInfrastructureMonitor = new InfrastructureMonitorMemoryCache(
			id, name, description, this, m_timeService, timeStatisticsStep ?? TimeSpan.Zero);
		m_memoryCacheInfrastructureMonitor.AddSubMonitor(m_locksPool.InfrastructureMonitor);
	}

	~BaseMemoryCacheWithUpdatePolicy()
	{
		Dispose(disposing: false);
	}

	public IInfrastructureMonitorMemoryCacheWithUpdatePolicy InfrastructureMonitor
	{
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		get => m_memoryCacheInfrastructureMonitor;
	}

	IInfrastructureMonitorMemoryCache IMemoryCacheSlim<TObject, TIdentity>.InfrastructureMonitor
	{
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		get => m_memoryCacheInfrastructureMonitor;
	}

	/// <summary>
	/// Counts main-cache entries only and gives 0 when disabled; the suspect cache's count appears
	/// only in the monitor snapshot.
	/// </summary>
	public long Count
	{
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		get => m_memoryCache?.Count ?? 0;
	}

	public bool Enabled
	{
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		get => m_memoryCache is not null;
	}

	/// <summary>
	/// Both Add overloads check for null before counting, count the call, then record one outcome
	/// unless an exception escapes: NotAdded when disabled, otherwise Added, NotAdded or
	/// NotAddedByLock from DoAdd.
	/// </summary>
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public void Add(TObject instance)
	{
		ArgumentNullException.ThrowIfNull(instance);

		m_memoryCacheInfrastructureMonitor.IncrementCountAdd();

		if (m_memoryCache is null)
		{
			m_memoryCacheInfrastructureMonitor.IncrementCountNotAdded();
			return;
		}

		// The subclass derives the identity here; the other overload skips this and uses the
		// caller's identity as given.
		var identity = DoGetIdentity(instance);
		DoAdd(identity, instance);
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public void Add(TIdentity identity, TObject instance)
	{
		ArgumentNullException.ThrowIfNull(instance);

		m_memoryCacheInfrastructureMonitor.IncrementCountAdd();

		if (m_memoryCache is null)
		{
			m_memoryCacheInfrastructureMonitor.IncrementCountNotAdded();
			return;
		}

		DoAdd(identity, instance);
	}


	/// <summary>
	/// Unlike TryGet, Exists never consumes the entry in Remove mode and never touches the hot
	/// cache. Its lookup still counts as an access, so under sliding expiration it extends the
	/// entry's life.
	/// </summary>
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public bool Exists(TIdentity identity)
	{
		m_memoryCacheInfrastructureMonitor.IncrementCountFind();

		if (m_memoryCache is null)
		{
			m_memoryCacheInfrastructureMonitor.IncrementCountNotFound();
			return false;
		}

		// A suspect identity reports a miss even if a value is still stored, so a possibly stale
		// value is never confirmed.
		if (m_memoryCacheSuspectIdentities!.TryGetValue(identity, out _))
		{
			m_memoryCacheInfrastructureMonitor.IncrementCountNotFoundAsSuspect();
			return false;
		}

		var result = m_memoryCache.TryGetValue(identity, out _);
		if (result)
		{
			m_memoryCacheInfrastructureMonitor.IncrementCountFound();
		}
		else
		{
			m_memoryCacheInfrastructureMonitor.IncrementCountNotFound();
		}

		return result;
	}

	/// <summary>
	/// Every call counts a find and then one of Found, NotFound or NotFoundAsSuspect; in Remove
	/// mode a hit also counts a removal.
	/// </summary>
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public bool TryGet(TIdentity identity, out TObject instance)
	{
		m_memoryCacheInfrastructureMonitor.IncrementCountFind();

		if (m_memoryCache is null)
		{
			m_memoryCacheInfrastructureMonitor.IncrementCountNotFound();
			instance = default!;
			return false;
		}

		if (m_memoryCacheSuspectIdentities!.TryGetValue(identity, out _))
		{
			m_memoryCacheInfrastructureMonitor.IncrementCountNotFoundAsSuspect();
			instance = default!;
			return false;
		}

		if (m_memoryCache.TryGetValue(identity, out var existDataAsObject))
		{
			// In Remove mode a hit is one-shot. The identity is marked suspect before removal, so
			// the eviction callback, which sees reason Removed, does nothing. The local reference
			// still holds the removed bytes for deserializing below.
			if (m_foundBehavior == MemoryCacheSettings.FoundBehaviorMode.Remove)
			{
				m_memoryCacheInfrastructureMonitor.IncrementCountRemove();
				DoAddSuspectIdentity(identity);
				m_memoryCache.Remove(identity);
			}

			m_memoryCacheInfrastructureMonitor.IncrementCountFound();
			if (m_hotObjectsCache is not null)
			{
				if (m_hotObjectsCache.TryGet(identity, out var entry))
				{
					if (m_foundBehavior == MemoryCacheSettings.FoundBehaviorMode.Remove)
					{
						m_hotObjectsCache.Remove(identity);
					}

					// This compares array references. If the hot cache still holds (x, A) while
					// the main cache now holds array B from a later write, A != B, so B is
					// deserialized and the hot entry is refreshed.
					if (entry.Data == existDataAsObject)
					{
						instance = entry.Instance;
						return true;
					}
				}

				// Main-cache values are only ever the byte arrays written by DoAddToMemoryCache,
				// so the cast holds.
				var data = (byte[])existDataAsObject!;
				instance = DoGetObjectInstance(data);

				// In Remove mode the main entry was just removed, so the rebuilt instance is not
				// put back into the hot cache.
				if (m_foundBehavior != MemoryCacheSettings.FoundBehaviorMode.Remove)
				{
					m_hotObjectsCache.Add(identity, new MemoryEntry<TObject>(instance, data));
				}
			}
			else
			{
				var data = (byte[])existDataAsObject!;
				instance = DoGetObjectInstance(data);
			}

			return true;
		}

		m_memoryCacheInfrastructureMonitor.IncrementCountNotFound();
		instance = default!;
		return false;
	}

	/// <summary>
	/// Marks the identity suspect first, then clears both caches. Reads miss until a later Add
	/// clears the mark or the mark expires, and that expiry purges the identity again. The removal
	/// is counted even when the cache is disabled.
	/// </summary>
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public virtual void Remove(TIdentity identity)
	{
		m_memoryCacheInfrastructureMonitor.IncrementCountRemove();

		if (m_memoryCache is null)
		{
			return;
		}

		DoAddSuspectIdentity(identity);
		m_memoryCache.Remove(identity);
		m_hotObjectsCache?.Remove(identity);
	}

	#region Dispose

	public void Dispose()
	{
		Dispose(true);
		GC.SuppressFinalize(this);
	}

	/// <summary>
	/// Releases the main cache, the suspect cache, the lock pool and the hot cache; the same four
	/// calls run on both the Dispose and finalizer paths.
	/// </summary>
	protected virtual void Dispose(bool disposing)
	{
		CommonWattleExtensions.SilentDisposeAndFree(ref m_memoryCache);

		CommonWattleExtensions.SilentDisposeAndFree(ref m_memoryCacheSuspectIdentities);

		CommonWattleExtensions.SilentDisposeAndFree(ref m_locksPool);

		CommonWattleExtensions.SilentDisposeAndFree(ref m_hotObjectsCache);
	}

	#endregion


	#region Private/Protected

	/// <summary>
	/// Builds fresh options for each entry. In Absolute mode with a 5-minute timeout, an entry
	/// written at time t expires at t + 5 minutes however often it is read; Sliding mode instead
	/// moves expiry to 5 minutes past each access. Every entry registers DoRemovedCallback.
	/// </summary>
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	private MemoryCacheEntryOptions DoGetMemoryCacheEntryOptions()
	{
		var option = new MemoryCacheEntryOptions();

		if (m_expirationTimeoutMode == MemoryCacheSettings.ExpirationTimeoutMode.Absolute)
		{
			option.SetAbsoluteExpiration(m_timeService.Now.Add(m_expirationTimeout));
		}
		else
		{
			option.SetSlidingExpiration(m_expirationTimeout);
		}

		option.RegisterPostEvictionCallback(DoRemovedCallback);

		return option;
	}

	/// <summary>
	/// Replaced means a newer entry overwrote the key, so the key must not turn suspect, or every
	/// update would hide it. Removed comes from explicit removals, which set or skip the suspect
	/// mark themselves. Every other reason, including capacity compaction, is counted as expired
	/// and makes the identity suspect, unless a newer entry is being or has been written: the
	/// lookup in DoAdd evicts an expired entry and writes the new one, and this callback runs
	/// later on another thread.
	/// </summary>
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	private void DoRemovedCallback(object identity, object? value, EvictionReason reason, object? state)
	{
		// Overwriting a key reports Replaced; marking the identity suspect here would hide the
		// value that was just written.
		if (reason == EvictionReason.Replaced)
		{
			return;
		}

		if (reason != EvictionReason.Removed)
		{
			m_memoryCacheInfrastructureMonitor.IncrementCountRemovedAsExpired();
			// TryEnter does not wait: if another thread holds the identity's lock, no mark is set
			// and that writer's outcome stands. The mark is set only when the lock is taken and
			// the main cache holds no entry for the identity.
			using (var objLock = m_locksPool!.GetLock((TIdentity)identity))
			{
				if (objLock.TryEnter() && !m_memoryCache!.TryGetValue(identity, out _))
				{
					DoAddSuspectIdentity((TIdentity)identity);
				}
			}
		}
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	private void DoAdd(TIdentity identity, TObject newInstance)
	{
		// Timing covers lock acquisition and the whole select-and-write step, and it feeds the
		// monitor's time statistics for the outcome reached.
		var timeStart = DateTime.Now;
		var isNew = true;
		bool lockResult;
		using (var objLock = m_locksPool!.GetLock(identity))
		{
			// This does not block; on contention the write is skipped and control falls to the
			// suspect branch after the using block.
			lockResult = objLock.TryEnter();
			if (lockResult)
			{
				// The mark's removal reports reason Removed, which
				// DoRemovedSuspectIdentityCallback ignores, so the write that follows survives and
				// is treated as if nothing had been stored.
				if (m_memoryCacheSuspectIdentities!.TryGetValue(identity, out var existDataAsObject))
				{
					//Удаление "подозрительного" здесь обязательно - он может быть поключен к старому значению
					m_memoryCache!.Remove(identity);

					DoRemoveSuspectIdentity(identity);
				}

				if (m_memoryCache!.TryGetValue(identity, out existDataAsObject))
				{
					// The subclass compares the stored bytes with the new instance. New
					// overwrites, and the old entry leaves as Replaced, so it does not turn
					// suspect. RemoveExisting drops the value from both caches without writing,
					// and Existing keeps it; both count as not added.
					var result = DoSelectObject((byte[])existDataAsObject!, newInstance);
					switch (result)
					{
						case MemoryCacheSelectObjectResult.New:
							DoAddToMemoryCache(identity, newInstance);
							break;

						case MemoryCacheSelectObjectResult.RemoveExisting:
							isNew = false;
							m_memoryCache.Remove(identity);
							m_hotObjectsCache?.Remove(identity);
							break;

						case MemoryCacheSelectObjectResult.Existing:
							//Nothing
							isNew = false;
							break;

						default:
							isNew = false;
							WattleThrowsHelper.ThrowInternalException($"Неизвестный код результата выбора '{result}'.");
							break;
					}
				}
				else
				{
					DoAddToMemoryCache(identity, newInstance);
				}
			}
		}

		if (lockResult)
		{
			var timeEnd = DateTime.Now;
			if (isNew)
			{
				m_memoryCacheInfrastructureMonitor.IncrementCountAdded(timeEnd - timeStart);
			}
			else
			{
				m_memoryCacheInfrastructureMonitor.IncrementCountNotAdded(timeEnd - timeStart);
			}
		}
		else
		{
			// Another thread holds this identity's lock, so the stored value cannot be trusted.
			// The identity is marked suspect and purged from both caches, and reads miss until a
			// later Add clears the mark or the mark expires.
			DoAddSuspectIdentity(identity);
			m_memoryCache!.Remove(identity);
			m_hotObjectsCache?.Remove(identity);

			var timeEnd = DateTime.Now;
			m_memoryCacheInfrastructureMonitor.IncrementCountNotAddedByLock(timeEnd - timeStart);
		}
	}

	/// <summary>
	/// Serializes once and uses the same array for the main entry and the hot entry, which TryGet's
	/// reference check relies on. The main entry is committed when it is disposed at the end of the
	/// using block, so its options, value and size must be set inside. Size 1 is required whenever
	/// a size limit is set.
	/// </summary>
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	private void DoAddToMemoryCache(TIdentity identity, TObject instance)
	{
		var data = DoGetObjectBytes(instance);
		using (var entry = m_memoryCache!.CreateEntry(identity))
		{
			entry.SetOptions(DoGetMemoryCacheEntryOptions());
			entry.Value = data;
			if (m_memoryCacheOptions.SizeLimit is not null)
			{
				entry.Size = 1;
			}
		}

		m_hotObjectsCache?.Add(identity, new MemoryEntry<TObject>(instance, data));
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	private void DoRemoveSuspectIdentity(TIdentity identity)
	{
		m_memoryCacheSuspectIdentities!.Remove(identity);
	}


	/// <summary>
	/// Runs when a suspect mark leaves its cache. Replaced means the mark was renewed, and Removed
	/// means DoAdd cleared it before writing. Any other reason, such as the timeout, also removes
	/// whatever the main and hot caches hold for the identity, including a value written while the
	/// identity was suspect.
	/// </summary>
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	private void DoRemovedSuspectIdentityCallback(object identity, object? value, EvictionReason reason, object? state)
	{
		if (reason == EvictionReason.Replaced)
		{
			return;
		}

		if (reason != EvictionReason.Removed)
		{
			m_memoryCache!.Remove(identity);
			m_hotObjectsCache?.Remove((TIdentity)identity);
		}
	}

	/// <summary>
	/// Writes or renews the mark with an absolute deadline of now plus the suspect timeout, so
	/// renewing an existing mark restarts the timeout. Only the key's presence matters, and
	/// subclasses can override this to extend marking.
	/// </summary>
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	protected virtual void DoAddSuspectIdentity(TIdentity identity)
	{
		using (var entry = m_memoryCacheSuspectIdentities!.CreateEntry(identity))
		{
			var option = new MemoryCacheEntryOptions();

			option.SetAbsoluteExpiration(m_timeService.Now.Add(m_suspectIdentitiesExpirationTimeout));
			option.RegisterPostEvictionCallback(DoRemovedSuspectIdentityCallback);

			entry.SetOptions(option);
			entry.Value = string.Empty;
			if (m_memoryCacheOptions.SizeLimit is not null)
			{
				entry.Size = 1;
			}
		}
	}

	#endregion

	/// <summary>
	/// Subclass contract: DoGetIdentity supplies the key for Add(TObject), DoGetObjectBytes and
	/// DoGetObjectInstance must round-trip an instance, and DoSelectObject decides what DoAdd does
	/// with an existing entry.
	/// </summary>
	protected abstract TIdentity DoGetIdentity(TObject instance);

	protected abstract MemoryCacheSelectObjectResult DoSelectObject(byte[] existsInstanceData, TObject newInstance);
	protected abstract TObject DoGetObjectInstance(byte[] data);
	protected abstract byte[] DoGetObjectBytes(TObject instance);


	/// <summary>
	/// An immutable snapshot: it copies the values into properties and registers each one under its
	/// well-known key through AddValue, so the base monitor can list them.
	/// </summary>
	protected class SnapShotInfrastructureMonitorMemoryCache
		: BaseSnapShotInfrastructureMonitor, ISnapShotInfrastructureMonitorMemoryCacheWithUpdatePolicy
	{
		/// <summary>
		/// A parameter bag that carries the values from GetValues to the snapshot constructor as
		/// one argument.
		/// </summary>
		public class SnapShotValues
		{
			public readonly DateTimeOffset Now;

			public readonly TimeSpan Uptime;
			public readonly long Count;
			public readonly long CountSuspectIdentities;

			public readonly long CountRemove;
			public readonly long CountFind;
			public readonly long CountFound;
			public readonly long CountNotFound;
			public readonly long CountNotFoundAsSuspect;

			public readonly long CountAdd;
			public readonly long CountAdded;
			public readonly long CountNotAdded;
			public readonly long CountNotAddedByLock;

			public readonly bool Enabled;

			public readonly long CountRemovedAsExpired;

			public readonly string Settings;

			public readonly TimeStatistics TimeAdded;
			public readonly TimeStatistics TimeNotAdded;
			public readonly TimeStatistics TimeNotAddedByLock;
			public readonly string Comments;
			public readonly long CountActiveStartScanForExpiredItems;
			public readonly bool ActiveExpired;

			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			public SnapShotValues(DateTimeOffset now, TimeSpan uptime,
				long count, long countSuspectIdentities,
				long countRemove, long countFind, long countFound, long countNotFound, long countNotFoundAsSuspect,
				long countAdd, long countAdded, long countNotAdded, long countNotAddedByLock,
				bool enabled, long countRemovedAsExpired,
				string settings,
				TimeStatistics timeAdded, TimeStatistics timeNotAdded, TimeStatistics timeNotAddedByLock,
				string comments,
				long countActiveStartScanForExpiredItems, bool activeExpired)
			{
				Now = now;

				Uptime = uptime;
				Count = count;
				CountSuspectIdentities = countSuspectIdentities;

				CountRemove = countRemove;
				CountFind = countFind;
				CountFound = countFound;
				CountNotFound = countNotFound;
				CountNotFoundAsSuspect = countNotFoundAsSuspect;

				CountAdd = countAdd;
				CountAdded = countAdded;
				CountNotAdded = countNotAdded;
				CountNotAddedByLock = countNotAddedByLock;

				Enabled = enabled;

				CountRemovedAsExpired = countRemovedAsExpired;

				Settings = settings;

				TimeAdded = timeAdded;
				TimeNotAdded = timeNotAdded;
				TimeNotAddedByLock = timeNotAddedByLock;
				Comments = comments;
				CountActiveStartScanForExpiredItems = countActiveStartScanForExpiredItems;
				ActiveExpired = activeExpired;
			}
		}


		public TimeSpan Uptime { get; }

		public long Count { get; }
		public long CountSuspectIdentities { get; }

		public long CountRemove { get; }
		public long CountFind { get; }
		public long CountFound { get; }
		public long CountNotFound { get; }
		public long CountNotFoundAsSuspect { get; }

		public long CountAdd { get; }
		public long CountAdded { get; }
		public long CountNotAdded { get; }
		public long CountNotAddedByLock { get; }

		public bool Enabled { get; }

		public long CountRemovedAsExpired { get; }

		public string Settings { get; }

		public TimeStatistics TimeAdded { get; }
		public TimeStatistics TimeNotAdded { get; }
		public TimeStatistics TimeNotAddedByLock { get; }

		public string Comments { get; }

		public long CountActiveStartScanForExpiredItems { get; }

		public long CountRemoveFound { get; }
		public long CountRemoveNotFound { get; }

		public bool ActiveExpired { get; }

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public SnapShotInfrastructureMonitorMemoryCache(IInfrastructureMonitor monitor, SnapShotValues values)
			: base(monitor, values.Now)
		{
			Uptime = values.Uptime;

			Count = values.Count;
			CountSuspectIdentities = values.CountSuspectIdentities;

			CountRemove = values.CountRemove;
			CountFind = values.CountFind;
			CountFound = values.CountFound;
			CountNotFound = values.CountNotFound;
			CountNotFoundAsSuspect = values.CountNotFoundAsSuspect;

			CountAdd = values.CountAdd;
			CountAdded = values.CountAdded;
			CountNotAdded = values.CountNotAdded;
			CountNotAddedByLock = values.CountNotAddedByLock;

			Enabled = values.Enabled;

			CountRemovedAsExpired = values.CountRemovedAsExpired;

			Settings = values.Settings;

			TimeAdded = values.TimeAdded;
			TimeNotAdded = values.TimeNotAdded;
			TimeNotAddedByLock = values.TimeNotAddedByLock;

			Comments = values.Comments;

			CountActiveStartScanForExpiredItems = values.CountActiveStartScanForExpiredItems;

			ActiveExpired = values.ActiveExpired;

			AddValue(WellknownSnapShotInfrastructureMonitorValues.BaseMemoryCache.Uptime, Uptime, null);

			AddValue(WellknownSnapShotInfrastructureMonitorValues.BaseMemoryCache.Count, Count, null);
			AddValue(WellknownSnapShotInfrastructureMonitorValues.BaseMemoryCache.CountSuspectIdentities, CountSuspectIdentities, null);

			AddValue(WellknownSnapShotInfrastructureMonitorValues.BaseMemoryCache.CountRemove, CountRemove, null);
			AddValue(WellknownSnapShotInfrastructureMonitorValues.BaseMemoryCache.CountFind, CountFind, null);
			AddValue(WellknownSnapShotInfrastructureMonitorValues.BaseMemoryCache.CountFound, CountFound, null);
			AddValue(WellknownSnapShotInfrastructureMonitorValues.BaseMemoryCache.CountNotFound, CountNotFound, null);
			AddValue(WellknownSnapShotInfrastructureMonitorValues.BaseMemoryCache.CountNotFoundAsSuspect, CountNotFoundAsSuspect, null);

			AddValue(WellknownSnapShotInfrastructureMonitorValues.BaseMemoryCache.CountAdd, CountAdd, null);
			AddValue(WellknownSnapShotInfrastructureMonitorValues.BaseMemoryCache.CountAdded, CountAdded, null);
			AddValue(WellknownSnapShotInfrastructureMonitorValues.BaseMemoryCache.CountNotAdded, CountNotAdded, null);
			AddValue(WellknownSnapShotInfrastructureMonitorValues.BaseMemoryCache.CountNotAddedByLock, CountNotAddedByLock, null);

			AddValue(WellknownSnapShotInfrastructureMonitorValues.BaseMemoryCache.Enabled, Enabled, null);

			AddValue(WellknownSnapShotInfrastructureMonitorValues.BaseMemoryCache.CountRemovedAsExpired, CountRemovedAsExpired, null);

			AddValue(WellknownSnapShotInfrastructureMonitorValues.BaseMemoryCache.Settings, Settings, null);

			AddValue(WellknownSnapShotInfrastructureMonitorValues.BaseMemoryCache.TimeAdded, TimeAdded, null);
			AddValue(WellknownSnapShotInfrastructureMonitorValues.BaseMemoryCache.TimeNotAdded, TimeNotAdded, null);
			AddValue(WellknownSnapShotInfrastructureMonitorValues.BaseMemoryCache.TimeNotAddedByLock, TimeNotAddedByLock, null);

			AddValue(WellknownSnapShotInfrastructureMonitorValues.BaseMemoryCache.Comments, Comments, null);

			AddValue(WellknownSnapShotInfrastructureMonitorValues.BaseMemoryCache.CountActiveStartScanForExpiredItems, CountActiveStartScanForExpiredItems, null);

			AddValue(WellknownSnapShotInfrastructureMonitorValues.BaseMemoryCache.ActiveExpired, ActiveExpired, null);
		}
	}

	/// <summary>
	/// Statistics for the owning cache. Counters are updated with Interlocked from any thread,
	/// three collectors record how long each Add outcome took, and snapshots read the owner's
	/// private fields directly.
	/// </summary>
	protected class InfrastructureMonitorMemoryCache : BaseInfrastructureMonitor, IInfrastructureMonitorMemoryCacheWithUpdatePolicy
	{
		/// <summary>
		/// Null when the owner has no hot cache.
		/// </summary>
		public IInfrastructureMonitorMemoryCache? InfrastructureMonitorHotCache
		{
			get { return m_owner.m_hotObjectsCache?.InfrastructureMonitor; }
		}

		private readonly BaseMemoryCacheWithUpdatePolicy<TObject, TIdentity> m_owner;
		private readonly ITimeService m_timeService;

		private long m_countRemove;
		private long m_countFind;
		private long m_countFound;
		private long m_countNotFound;
		private long m_countNotFoundAsSuspect;

		private long m_countAdd;
		private long m_countAdded;
		private long m_countNotAdded;
		private long m_countNotAddedByLock;

		private readonly DateTimeOffset m_startTime;

		private long m_countRemovedAsExpired;

		private readonly TimeStatisticsCollector m_timeAdded;
		private readonly TimeStatisticsCollector m_timeNotAdded;
		private readonly TimeStatisticsCollector m_timeNotAddedByLock;


		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public InfrastructureMonitorMemoryCache(Guid id, string name, string description,
			BaseMemoryCacheWithUpdatePolicy<TObject, TIdentity> owner,
			ITimeService timeService, TimeSpan timeStatisticsStep)
			: base(id, name, description)
		{
			m_owner = owner;
			m_timeService = timeService;
			m_startTime = m_timeService.Now;

			m_timeAdded = new TimeStatisticsCollector(timeStatisticsStep);
			m_timeNotAdded = new TimeStatisticsCollector(timeStatisticsStep);
			m_timeNotAddedByLock = new TimeStatisticsCollector(timeStatisticsStep);
		}


		/// <summary>
		/// Gathers live values: entry counts come from the owner's caches (0 when disabled), uptime
		/// is measured by the time service since construction, and the scan counter is read only
		/// when the main cache is a MemoryCacheActive. Each counter is read on its own, without a
		/// shared lock, so values in one snapshot may come from slightly different moments.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		protected virtual SnapShotInfrastructureMonitorMemoryCache.SnapShotValues GetValues()
		{
			var now = m_timeService.Now;
			var uptime = now - m_startTime;
			var settings = MemoryCacheSettings.GetSettingsDescription(m_owner.m_memoryCache, m_owner.m_memoryCacheOptions,
				m_owner.m_foundBehavior, m_owner.m_expirationTimeoutMode, m_owner.m_expirationTimeout, m_owner.m_memoryCacheSettings);

			long countStartScanForExpiredItems = 0;
			if (m_owner.m_memoryCache is MemoryCacheActive active)
			{
				countStartScanForExpiredItems = active.CountStartScanForExpiredItems;
			}

			return new SnapShotInfrastructureMonitorMemoryCache.SnapShotValues(now, uptime,
				m_owner.m_memoryCache?.Count ?? 0, m_owner.m_memoryCacheSuspectIdentities?.Count ?? 0,
				m_countRemove, m_countFind, m_countFound, m_countNotFound, m_countNotFoundAsSuspect,
				m_countAdd, m_countAdded, m_countNotAdded, m_countNotAddedByLock,
				m_owner.m_memoryCache is not null,
				m_countRemovedAsExpired,
				settings,
				m_timeAdded.GetStatistics(), m_timeNotAdded.GetStatistics(), m_timeNotAddedByLock.GetStatistics(),
				string.Empty,
				countStartScanForExpiredItems, m_owner.m_memoryCacheSettings.ActiveExpired.Value);
		}

		#region InfrastructureMonitor

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		protected override ISnapShotInfrastructureMonitor DoGetSnapShot()
		{
			var values = GetValues();
			return new SnapShotInfrastructureMonitorMemoryCache(this, values);
		}

		#endregion


		#region IInfrastructureMonitorMemoryCache

		/// <summary>
		/// Both interface GetSnapShot methods cast the same DoGetSnapShot result, whose type
		/// implements both snapshot interfaces.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		ISnapShotInfrastructureMonitorMemoryCache IInfrastructureMonitorMemoryCache.GetSnapShot()
		{
			return (ISnapShotInfrastructureMonitorMemoryCache)DoGetSnapShot();
		}

		#endregion


		#region IInfrastructureMonitorMemoryCacheWithUpdatePolicy

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		ISnapShotInfrastructureMonitorMemoryCacheWithUpdatePolicy IInfrastructureMonitorMemoryCacheWithUpdatePolicy.GetSnapShot()
		{
			return (ISnapShotInfrastructureMonitorMemoryCacheWithUpdatePolicy)DoGetSnapShot();
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void IncrementCountRemovedAsExpired()
		{
			Interlocked.Increment(ref m_countRemovedAsExpired);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void IncrementCountRemove()
		{
			Interlocked.Increment(ref m_countRemove);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void IncrementCountFind()
		{
			Interlocked.Increment(ref m_countFind);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void IncrementCountFound()
		{
			Interlocked.Increment(ref m_countFound);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void IncrementCountNotFound()
		{
			Interlocked.Increment(ref m_countNotFound);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void IncrementCountNotFoundAsSuspect()
		{
			Interlocked.Increment(ref m_countNotFoundAsSuspect);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void IncrementCountAdd()
		{
			Interlocked.Increment(ref m_countAdd);
		}

		/// <summary>
		/// The duration is recorded before the counter is incremented, as two separate updates
		/// rather than one atomic step.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void IncrementCountAdded(TimeSpan time)
		{
			m_timeAdded.AddTime(time);
			Interlocked.Increment(ref m_countAdded);
		}

		/// <summary>
		/// This overload records no duration; Add uses it only when the cache is disabled.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void IncrementCountNotAdded()
		{
			Interlocked.Increment(ref m_countNotAdded);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void IncrementCountNotAdded(TimeSpan time)
		{
			m_timeNotAdded.AddTime(time);
			Interlocked.Increment(ref m_countNotAdded);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void IncrementCountNotAddedByLock(TimeSpan time)
		{
			m_timeNotAddedByLock.AddTime(time);
			Interlocked.Increment(ref m_countNotAddedByLock);
		}

		#endregion
	}
}
