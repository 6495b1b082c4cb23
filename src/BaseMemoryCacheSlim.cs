namespace Acme.Wattle.Caching;

using System;
using System.Runtime.CompilerServices;
using System.Threading;
using Acme.Wattle.Caching.Interfaces;
using Acme.Wattle.Common.Interfaces;
using Acme.Wattle.DomainObjects.Interfaces;
using Acme.Wattle.Infrastructures.Interfaces.Monitors;
using Acme.Wattle.Infrastructures.Monitors;
using Acme.Wattle.Utils;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Internal;

/// <summary>
///     Cache instance base class
/// </summary>
/// <typeparam name="TObject">Application specific object to cache</typeparam>
/// <typeparam name="TIdentity">
///     Key to access and store the application specific object. Key has also to be hashable (used in
///     a hashtable)
/// </typeparam>
public abstract class BaseMemoryCacheSlim<TObject, TIdentity> : IMemoryCacheSlim<TObject, TIdentity>
{
    private MemoryCache? m_memoryCache;
    private readonly ITimeService m_timeService;
    private readonly TimeSpan m_expirationTimeout;
    private readonly MemoryCacheSettings.ExpirationTimeoutMode m_expirationTimeoutMode;
    private readonly MemoryCacheSettings.FoundBehaviorMode m_foundBehavior;
    /// <summary>
    /// This stays null when the cache is disabled. DoAdd dereferences it with "!", so it must only
    /// run when a cache exists.
    /// </summary>
    private readonly MemoryCacheOptions? m_memoryCacheOptions;
    protected readonly InfrastructureMonitorMemoryCache m_memoryCacheInfrastructureMonitor;
    protected readonly bool m_enabled;
    protected readonly MemoryCacheSettings m_memoryCacheSettings;

    /// <summary>
    ///     Protected Constructor
    /// </summary>
    /// <param name="timeService">TimeService</param>
    /// <param name="settings">Settings</param>
    /// <param name="id">Identifier of the cache instance itself</param>
    /// <param name="name">Name of the cache instance</param>
    /// <param name="description">Description of the cache instance</param>
    /// <param name="exceptionPolicy">Exception policy handler</param>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    protected BaseMemoryCacheSlim(
        ITimeService timeService,
        MemoryCacheSettings settings,
        Guid id,
        string name,
        string description,
        IExceptionPolicy exceptionPolicy)
    {
        // Guid id is a value type and is not checked. Every reference argument is rejected before
        // any field is set.
        ArgumentNullException.ThrowIfNull(timeService);
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(description);
        ArgumentNullException.ThrowIfNull(exceptionPolicy);

        m_memoryCacheSettings = settings;
        m_timeService = timeService;

        m_enabled = m_memoryCacheSettings.Enabled.Value;
        if (m_enabled == true)
        {
            m_memoryCacheOptions = new MemoryCacheOptions();
            // PollingInterval is nullable twice: the setting itself and the value inside it. The
            // library's default scan frequency is overridden only when both are present.
            if (m_memoryCacheSettings.PollingInterval is not null &&
                m_memoryCacheSettings.PollingInterval.Value.HasValue == true)
            {
                m_memoryCacheOptions.ExpirationScanFrequency = m_memoryCacheSettings.PollingInterval.Value.Value;
            }

            // Every entry gets Size 1 in DoAdd, so SizeLimit works as a plain item count. For
            // example, MaxItems 1000 allows 1000 entries.
            m_memoryCacheOptions.SizeLimit = m_memoryCacheSettings.MaxItems.Value;
            // FillFactor is a percentage of the limit to keep, and CompactionPercentage is the
            // fraction to drop. For example, FillFactor 80 gives (100 - 80) / 100 = 0.2, so one
            // fifth of the entries go when compaction runs. A FillFactor outside 0..100 gives a
            // fraction outside 0..1.
            m_memoryCacheOptions.CompactionPercentage =
                (100.0 - m_memoryCacheSettings.FillFactor.Value) / 100.0;
            // The cache clock is built from the same time service that
            // DoGetMemoryCacheEntryOptions uses for absolute expiry. Expiry times and expiry
            // checks therefore come from one source.
            m_memoryCacheOptions.Clock = new SystemClock(m_timeService);

            if (m_memoryCacheSettings.ActiveExpired.Value == true)
            {
                // Only the active variant receives the exception policy and reports
                // CountStartScanForExpiredItems to the monitor.
                m_memoryCache = new MemoryCacheActive(m_memoryCacheOptions, exceptionPolicy);
            }
            else
            {
                m_memoryCache = new MemoryCache(m_memoryCacheOptions);
            }

            // These three fields stay at their defaults when the cache is disabled. They are only
            // read by DoAdd, TryGet and the settings description.
            m_expirationTimeoutMode = m_memoryCacheSettings.ExpirationMode.Value;
            m_expirationTimeout = m_memoryCacheSettings.ExpirationTimeout.Value;
            m_foundBehavior = m_memoryCacheSettings.FoundBehavior.Value;
        }

        // The monitor is created whether or not caching is enabled, so disabled caches still
        // report counters. It is created last because it keeps a reference to this instance and
        // reads the owner's fields when a snapshot is taken.
        m_memoryCacheInfrastructureMonitor = new InfrastructureMonitorMemoryCache(id, name, description, this,
            m_timeService);
    }

    /// <summary>
    ///     Finalizer
    /// </summary>
    ~BaseMemoryCacheSlim() => Dispose(false);

    #region Properties

    public IInfrastructureMonitorMemoryCache InfrastructureMonitor
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => m_memoryCacheInfrastructureMonitor;
    }

    /// <summary>
    ///     Number of instance in the cache
    /// </summary>
    public long Count
    {
        // This returns 0 when no cache instance exists.
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => m_memoryCache?.Count ?? 0;
    }

    /// <summary>
    ///     Information if cache is enabled
    /// </summary>
    public bool Enabled
    {
        // This reports whether a cache instance exists, not the Enabled setting held in m_enabled.
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => m_memoryCache is not null;
    }

    /// <summary>
    ///     Adds an <paramref name="instance" /> object to the cache with given <paramref name="identity" />.
    /// </summary>
    /// <param name="identity">identifier</param>
    /// <param name="instance">object instance</param>
    /// <exception cref="ArgumentNullException">if <paramref name="instance" /> is null</exception>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Add(TIdentity identity, TObject instance)
    {
        ArgumentNullException.ThrowIfNull(instance);
        // CountAdd counts every call. Each call then adds to exactly one of CountNotAdded here or
        // CountAdded in DoAdd, unless DoAdd throws.
        m_memoryCacheInfrastructureMonitor.IncrementCountAdd();
        if (m_memoryCache is null)
        {
            m_memoryCacheInfrastructureMonitor.IncrementCountNotAdded();
            return;
        }

        DoAdd(identity, instance);
    }

    /// <summary>
    ///     Tests if an <paramref name="identity" /> exists in the cache instance.
    /// </summary>
    /// <param name="identity">identifier</param>
    /// <returns>True if instance has been found, otherwise false.</returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool Exists(TIdentity identity)
    {
        m_memoryCacheInfrastructureMonitor.IncrementCountFind();
        if (m_memoryCache is null)
        {
            m_memoryCacheInfrastructureMonitor.IncrementCountNotFound();
            return false;
        }

        // Exists is a read like TryGet, so it refreshes a sliding expiry. Unlike TryGet, it never
        // removes the entry in Remove mode.
        var found = m_memoryCache.TryGetValue(identity!, out object? value);

        if (found == true)
        {
            m_memoryCacheInfrastructureMonitor.IncrementCountFound();
            return found;
        }

        m_memoryCacheInfrastructureMonitor.IncrementCountNotFound();
        return found;
    }

    /// <summary>
    ///     Tries to get an object of the type <typeparamref name="TObject" /> with the instance
    ///     <paramref name="identity" />.
    /// </summary>
    /// <param name="identity">identifier</param>
    /// <param name="instance">returns the instance if identity was found</param>
    /// <returns>True if instance has been found and returned it, otherwise false.</returns>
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

        // This uses the typed TryGetValue, so an entry whose value is not a TObject reports false.
        // On a miss, instance is left at default.
        var found = m_memoryCache.TryGetValue(identity!, out instance!);
        if (found == true)
        {
            // In Remove mode a hit is a one-time take: the value is already in instance before the
            // entry is dropped. The resulting eviction callback carries EvictionReason.Removed, so
            // it is not also counted as expired.
            if (m_foundBehavior == MemoryCacheSettings.FoundBehaviorMode.Remove)
            {
                m_memoryCacheInfrastructureMonitor.IncrementCountRemove();
                m_memoryCache.Remove(identity!);
            }

            m_memoryCacheInfrastructureMonitor.IncrementCountFound();
            return found;
        }

        m_memoryCacheInfrastructureMonitor.IncrementCountNotFound();
        return found;
    }

    /// <summary>
    ///     Removes a cached <paramref name="identity" />
    /// </summary>
    /// <param name="identity">identifier</param>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Remove(TIdentity identity)
    {
        // This is counted on every call, even when the key is absent or no cache exists.
        m_memoryCacheInfrastructureMonitor.IncrementCountRemove();
        m_memoryCache?.Remove(identity!);
    }

    /// <summary>
    ///     Disposes this instance and release resources
    /// </summary>
    public void Dispose()
    {
        // Dispose(true) runs first so the finalizer is only suppressed once the cache has been
        // released.
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    ///     Protected Dispose implementation. Call Dispose to dispose this instance.
    /// </summary>
    /// <param name="disposing">True if being disposed; false if being GCed.</param>
    protected virtual void Dispose(bool disposing) => CommonWattleExtensions.SilentDisposeAndFree(ref m_memoryCache);

    #endregion

    #region Private

    /// <summary>
    ///     Returns settings
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private MemoryCacheEntryOptions DoGetMemoryCacheEntryOptions()
    {
        // Each add builds fresh options. In Absolute mode the deadline is fixed when the entry is
        // added: with Now 12:00 and a timeout of 5 minutes, the entry expires at 12:05 whatever
        // reads happen. In Sliding mode the 5 minutes restart on every read, including reads
        // through Exists.
        return m_expirationTimeoutMode == MemoryCacheSettings.ExpirationTimeoutMode.Absolute
            ? new MemoryCacheEntryOptions()
                .SetAbsoluteExpiration(m_timeService.Now.Add(m_expirationTimeout))
                .RegisterPostEvictionCallback(DoRemovedCallback)
            : new MemoryCacheEntryOptions()
                .SetSlidingExpiration(m_expirationTimeout)
                .RegisterPostEvictionCallback(DoRemovedCallback);
    }

    /// <summary>
    ///     Callback if areas gets removed
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private void DoRemovedCallback(object identity, object? value, EvictionReason reason, object? state)
    {
        // Post-eviction callbacks may run on another thread, which is why the counters use
        // Interlocked.
        switch (reason)
        {
            // Adding with an existing key replaces the entry. That is neither a removal nor an
            // expiry, so it is not counted.
            case EvictionReason.Replaced:
                return;

            // Explicit removals, from Remove and from TryGet in Remove mode, were already counted
            // in CountRemove.
            case EvictionReason.Removed:
                break;

            // Every other reason, including expiry, token expiry and capacity compaction, is
            // counted as expired.
            default:
                m_memoryCacheInfrastructureMonitor.IncrementCountRemovedAsExpired();
                break;
        }
    }

    /// <summary>
    ///     Adds an <paramref name="instance" /> object to the cache with the given <paramref name="identity" />.
    /// </summary>
    /// <param name="identity">identifier</param>
    /// <param name="instance">instance</param>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    protected void DoAdd(TIdentity identity, TObject instance)
    {
        // The entry is committed to the cache when it is disposed at the end of the using block.
        // Options, value and size must all be set inside the block. A derived class calling DoAdd
        // must first make sure a cache exists.
        using (var entry = m_memoryCache!.CreateEntry(identity!))
        {
            _ = entry.SetOptions(DoGetMemoryCacheEntryOptions());
            entry.Value = instance;

            // With a size limit, the cache rejects committing an entry that has no size. The size
            // of 1 makes MaxItems an item count.
            if (m_memoryCacheOptions!.SizeLimit is not null)
            {
                entry.Size = 1;
            }
        }

        // This counts after the commit, whether or not the cache kept the entry under its size
        // limit.
        m_memoryCacheInfrastructureMonitor.IncrementCountAdded();
    }

    #endregion

    #region Internal Classes

    /// <summary>
    ///     Specific instance of a memory cache information monitor
    /// </summary>
    protected class SnapShotInfrastructureMonitorMemoryCache
        : BaseSnapShotInfrastructureMonitor, ISnapShotInfrastructureMonitorMemoryCache
    {
        #region Internal Classes

        /// <summary>
        ///     Values of the snapshot data
        /// </summary>
        public class SnapShotValues
        {
            /// <summary>
            ///     Instantiates an instance with the provided values
            /// </summary>
            /// <param name="now">Timestamp of the captured snapshot</param>
            /// <param name="uptime">Uptime of the cache</param>
            /// <param name="count">Count of cached items</param>
            /// <param name="countRemove">Number of times an item was removed from cache</param>
            /// <param name="countFind">Number of times to find an item</param>
            /// <param name="countFound">Number of times an item was found</param>
            /// <param name="countNotFound">Number of times an item was not found</param>
            /// <param name="countAdd">Number of times an item was added</param>
            /// <param name="countAdded">Number of times an item was really added to the cache</param>
            /// <param name="countNotAdded">Number of times an item was not really added to the cache</param>
            /// <param name="enabled">True if cache is enabled</param>
            /// <param name="countRemovedAsExpired">Number of cached items which have been removed due expiration</param>
            /// <param name="settings">Settings</param>
            /// <param name="countActiveStartScanForExpiredItems">Number of times an active scan for obsolete items was started</param>
            /// <param name="activeExpired">True if active expired items has been configured</param>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public SnapShotValues(
                DateTimeOffset now, TimeSpan uptime, long count, long countRemove, long countFind, long countFound,
                long countNotFound, long countAdd, long countAdded, long countNotAdded, bool enabled,
                long countRemovedAsExpired, string settings, long countActiveStartScanForExpiredItems,
                bool activeExpired)
            {
                // SnapShotValues only carries values from GetValues into the snapshot constructor.
                // It performs no checks.
                Now = now;
                Uptime = uptime;
                Count = count;
                CountRemove = countRemove;
                CountFind = countFind;
                CountFound = countFound;
                CountNotFound = countNotFound;
                CountAdd = countAdd;
                CountAdded = countAdded;
                CountNotAdded = countNotAdded;
                Enabled = enabled;
                CountRemovedAsExpired = countRemovedAsExpired;
                Settings = settings;
                CountActiveStartScanForExpiredItems = countActiveStartScanForExpiredItems;
                ActiveExpired = activeExpired;
            }

            /// <summary>
            ///     Timestamp of the captured snapshot
            /// </summary>
            public readonly DateTimeOffset Now;

            /// <summary>
            ///     Uptime of the cache
            /// </summary>
            public readonly TimeSpan Uptime;

            /// <summary>
            ///     Count of cached items
            /// </summary>
            public readonly long Count;

            /// <summary>
            ///     Number of times an item was removed from cache
            /// </summary>
            public readonly long CountRemove;

            /// <summary>
            ///     Number of times to find an item
            /// </summary>
            public readonly long CountFind;

            /// <summary>
            ///     Number of times an item was found
            /// </summary>
            public readonly long CountFound;

            /// <summary>
            ///     Number of times an item was not found
            /// </summary>
            public readonly long CountNotFound;

            /// <summary>
            ///     Number of times an item was added
            /// </summary>
            public readonly long CountAdd;

            /// <summary>
            ///     Number of times an item was really added to the cache
            /// </summary>
            public readonly long CountAdded;

            /// <summary>
            ///     Number of times an item was not really added to the cache
            /// </summary>
            public readonly long CountNotAdded;

            /// <summary>
            ///     True if cache is enabled
            /// </summary>
            public readonly bool Enabled;

            /// <summary>
            ///     Number of cached items which have been removed due expiration
            /// </summary>
            public readonly long CountRemovedAsExpired;

            /// <summary>
            ///     Settings
            /// </summary>
            public readonly string Settings;

            /// <summary>
            ///     Number of times an active scan for obsolete items was started
            /// </summary>
            public readonly long CountActiveStartScanForExpiredItems;

            /// <summary>
            ///     True if active expired items has been configured
            /// </summary>
            public readonly bool ActiveExpired;
        }

        #endregion

        #region Attributes

        /// <summary>
        ///     Uptime of the cache
        /// </summary>
        public TimeSpan Uptime { get; }

        /// <summary>
        ///     Count of cached items
        /// </summary>
        public long Count { get; }

        /// <summary>
        ///     Number of times an item was removed from cache
        /// </summary>
        public long CountRemove { get; }

        /// <summary>
        ///     Number of times to find an item
        /// </summary>
        public long CountFind { get; }

        /// <summary>
        ///     Number of times an item was found
        /// </summary>
        public long CountFound { get; }

        /// <summary>
        ///     Number of times an item was not found
        /// </summary>
        public long CountNotFound { get; }

        /// <summary>
        ///     Number of times an item was added
        /// </summary>
        public long CountAdd { get; }

        /// <summary>
        ///     Number of times an item was really added to the cache
        /// </summary>
        public long CountAdded { get; }

        /// <summary>
        ///     Number of times an item was not really added to the cache
        /// </summary>
        public long CountNotAdded { get; }

        /// <summary>
        ///     True if cache is enabled
        /// </summary>
        public bool Enabled { get; }

        /// <summary>
        ///     Number of cached items which have been removed due expiration
        /// </summary>
        public long CountRemovedAsExpired { get; }

        /// <summary>
        ///     Settings
        /// </summary>
        public string Settings { get; }

        /// <summary>
        ///     Number of times an active scan for obsolete items was started
        /// </summary>
        public long CountActiveStartScanForExpiredItems { get; }

        /// <summary>
        ///     True if active expired items has been configured
        /// </summary>
        public bool ActiveExpired { get; }

        #endregion

        /// <summary>
        ///     Instantiates an instance with the provided values
        /// </summary>
        /// <param name="monitor">Monitor which captured the snapshot</param>
        /// <param name="values">Values of the snapshot</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public SnapShotInfrastructureMonitorMemoryCache(IInfrastructureMonitor monitor, SnapShotValues values)
            : base(monitor, values.Now)
        {
            // Settings is assigned after CountActiveStartScanForExpiredItems here, and both are
            // registered under their own keys, so the order of these assignments carries no
            // meaning.
            Uptime = values.Uptime;
            Count = values.Count;
            CountRemove = values.CountRemove;
            CountFind = values.CountFind;
            CountFound = values.CountFound;
            CountNotFound = values.CountNotFound;
            CountAdd = values.CountAdd;
            CountAdded = values.CountAdded;
            CountNotAdded = values.CountNotAdded;
            Enabled = values.Enabled;
            CountRemovedAsExpired = values.CountRemovedAsExpired;
            CountActiveStartScanForExpiredItems = values.CountActiveStartScanForExpiredItems;
            Settings = values.Settings;
            ActiveExpired = values.ActiveExpired;

            // Each value is registered under a well-known key so that generic monitoring can read
            // it without knowing this type.
            AddValue(WellknownSnapShotInfrastructureMonitorValues.BaseMemoryCache.Uptime, Uptime);
            AddValue(WellknownSnapShotInfrastructureMonitorValues.BaseMemoryCache.Count, Count);
            AddValue(WellknownSnapShotInfrastructureMonitorValues.BaseMemoryCache.CountRemove, CountRemove);
            AddValue(WellknownSnapShotInfrastructureMonitorValues.BaseMemoryCache.CountFind, CountFind);
            AddValue(WellknownSnapShotInfrastructureMonitorValues.BaseMemoryCache.CountFound, CountFound);
            AddValue(WellknownSnapShotInfrastructureMonitorValues.BaseMemoryCache.CountNotFound, CountNotFound);
            AddValue(WellknownSnapShotInfrastructureMonitorValues.BaseMemoryCache.CountAdd, CountAdd);
            AddValue(WellknownSnapShotInfrastructureMonitorValues.BaseMemoryCache.CountAdded, CountAdded);
            AddValue(WellknownSnapShotInfrastructureMonitorValues.BaseMemoryCache.CountNotAdded, CountNotAdded);
            AddValue(WellknownSnapShotInfrastructureMonitorValues.BaseMemoryCache.Enabled, Enabled);
            AddValue(WellknownSnapShotInfrastructureMonitorValues.BaseMemoryCache.CountRemovedAsExpired,
                CountRemovedAsExpired);
            AddValue(WellknownSnapShotInfrastructureMonitorValues.BaseMemoryCache.Settings, Settings);
            AddValue(WellknownSnapShotInfrastructureMonitorValues.BaseMemoryCache.CountActiveStartScanForExpiredItems,
                CountActiveStartScanForExpiredItems);
            AddValue(WellknownSnapShotInfrastructureMonitorValues.BaseMemoryCache.ActiveExpired, ActiveExpired);
        }
    }

    /// <summary>
    ///     Instance of a memory cache information monitor
    /// </summary>
    protected class InfrastructureMonitorMemoryCache : BaseInfrastructureMonitor, IInfrastructureMonitorMemoryCache
    {
        private readonly BaseMemoryCacheSlim<TObject, TIdentity> m_owner;
        private readonly ITimeService m_timeService;
        /// <summary>
        /// These counters only ever grow and are never reset. Their values are totals since the
        /// monitor was created.
        /// </summary>
        private long m_countRemove;
        private long m_countFind;
        private long m_countFound;
        private long m_countNotFound;
        private long m_countAdd;
        private long m_countAdded;
        private long m_countNotAdded;
        private readonly DateTimeOffset m_startTime;
        private long m_countRemovedAsExpired;

        /// <summary>
        ///     Instantiates an instance with the provided values
        /// </summary>
        /// <param name="id">Identifier of the cache itself</param>
        /// <param name="name">Name of the cache</param>
        /// <param name="description">Description of the cache</param>
        /// <param name="owner">Cache which is monitored</param>
        /// <param name="timeService">TimeService</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public InfrastructureMonitorMemoryCache(
            Guid id, string name, string description, BaseMemoryCacheSlim<TObject, TIdentity> owner,
            ITimeService timeService) : base(id, name, description)
        {
            m_owner = owner;
            m_timeService = timeService;

            // Uptime is measured from the creation of the monitor, using the same time service as
            // the cache.
            m_startTime = m_timeService.Now;
        }

        /// <summary>
        ///     Returns snapshot values
        /// </summary>
        /// <returns>snapshot values</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected virtual SnapShotInfrastructureMonitorMemoryCache.SnapShotValues GetValues()
        {
            DateTimeOffset now = m_timeService.Now;
            TimeSpan uptime = now - m_startTime;
            // These reads use the owner's private fields without a lock. A snapshot taken during
            // traffic may therefore not add up exactly; for example, CountFind can momentarily
            // differ from CountFound plus CountNotFound.
            var settings = MemoryCacheSettings.GetSettingsDescription(m_owner.m_memoryCache,
                m_owner.m_memoryCacheOptions, m_owner.m_foundBehavior, m_owner.m_expirationTimeoutMode,
                m_owner.m_expirationTimeout, m_owner.m_memoryCacheSettings);

            var countStartScanForExpiredItems = 0L;
            // Only the active variant scans, so any other cache reports 0 scans.
            if (m_owner.m_memoryCache is MemoryCacheActive memoryCacheActive)
            {
                countStartScanForExpiredItems = memoryCacheActive.CountStartScanForExpiredItems;
            }

            return new SnapShotInfrastructureMonitorMemoryCache.SnapShotValues(
                now, uptime, m_owner.m_memoryCache?.Count ?? 0L, m_countRemove, m_countFind, m_countFound,
                m_countNotFound, m_countAdd, m_countAdded, m_countNotAdded, m_owner.m_memoryCache is not null,
                m_countRemovedAsExpired, settings, countStartScanForExpiredItems,
                m_owner.m_memoryCacheSettings.ActiveExpired.Value);
        }

        /// <inheritdoc />
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected override ISnapShotInfrastructureMonitor DoGetSnapShot()
        {
            SnapShotInfrastructureMonitorMemoryCache.SnapShotValues values = GetValues();

            return new SnapShotInfrastructureMonitorMemoryCache(this, values);
        }

        /// <inheritdoc />
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        ISnapShotInfrastructureMonitorMemoryCache IInfrastructureMonitorMemoryCache.GetSnapShot() =>
            (ISnapShotInfrastructureMonitorMemoryCache)DoGetSnapShot();

        /// <inheritdoc />
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void IncrementCountRemovedAsExpired() => Interlocked.Increment(ref m_countRemovedAsExpired);

        /// <inheritdoc />
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void IncrementCountRemove() => Interlocked.Increment(ref m_countRemove);

        /// <inheritdoc />
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void IncrementCountFind() => Interlocked.Increment(ref m_countFind);

        /// <inheritdoc />
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void IncrementCountFound() => Interlocked.Increment(ref m_countFound);

        /// <inheritdoc />
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void IncrementCountNotFound() => Interlocked.Increment(ref m_countNotFound);

        /// <inheritdoc />
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void IncrementCountAdd() => Interlocked.Increment(ref m_countAdd);

        /// <inheritdoc />
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void IncrementCountAdded() => Interlocked.Increment(ref m_countAdded);

        /// <inheritdoc />
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void IncrementCountNotAdded() => Interlocked.Increment(ref m_countNotAdded);
    }

    #endregion
}
