/*
 * Caches TObject instances as byte arrays in a Microsoft.Extensions.Caching.Memory cache keyed by
 * TIdentity. Derived classes supply the conversion both ways through DoGetObjectBytes and
 * DoGetObjectInstance. The constructor builds the cache from MemoryCacheSettings only when the
 * settings enable it; otherwise m_memoryCache stays null and every operation just records a miss
 * or a not-added. Each public operation and each eviction callback bumps a counter in the nested
 * monitor. On request, the monitor reads those counters and the owner's fields into an immutable
 * snapshot.
 */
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

namespace Acme.Wattle.Caching;

/// <summary>
/// Entries are stored only by DoAdd, so every cached value is the byte[] produced by
/// DoGetObjectBytes. A hit therefore yields a freshly deserialized instance, not the object that
/// was added.
/// </summary>
public abstract  class BaseMemoryCacheSlimBinary<TObject, TIdentity>
   : IMemoryCacheSlim<TObject, TIdentity>
   where TObject : class
{
   #region [ InfrastructureMonitorMemoryCache                                   ]
   /// <summary>
   /// Exposes the counters and snapshot source for this cache; the monitor exists even when caching
   /// is disabled.
   /// </summary>
   public IInfrastructureMonitorMemoryCache InfrastructureMonitor { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => m_memoryCacheInfrastructureMonitor;}

   /// <summary>
   /// Point-in-time view of the monitor. Each value is kept both as a typed property and as an
   /// entry registered under a well-known key through AddValue.
   /// </summary>
   protected class SnapShotInfrastructureMonitorMemoryCache: BaseSnapShotInfrastructureMonitor, ISnapShotInfrastructureMonitorMemoryCache
   {
      /// <summary>
      /// Immutable carrier that lets GetValues gather every figure first and hand them to the
      /// snapshot constructor as one argument.
      /// </summary>
      public  class SnapShotValues
      {
         public readonly DateTimeOffset Now;
         public readonly TimeSpan       Uptime;
         public readonly long           Count;
         public readonly long           CountRemove;
         public readonly long           CountFind;
         public readonly long           CountFound;
         public readonly long           CountNotFound;
         public readonly long           CountAdd;
         public readonly long           CountAdded;
         public readonly long           CountNotAdded;
         public readonly bool           Enabled;
         public readonly long           CountRemovedAsExpired;
         public readonly string         Settings;
         public readonly long           CountActiveStartScanForExpiredItems;
         public readonly bool           ActiveExpired;
         [MethodImpl(MethodImplOptions.AggressiveInlining)]
         public SnapShotValues(DateTimeOffset now, TimeSpan uptime, long count , long countRemove , long countFind, long countFound , long countNotFound , long countAdd, long countAdded , long countNotAdded, bool enabled, long countRemovedAsExpired, string settings, long countActiveStartScanForExpiredItems, bool activeExpired)
         {
            Now                                 = now;
            Uptime                              = uptime;
            Count                               = count;
            CountRemove                         = countRemove;
            CountFind                           = countFind;
            CountFound                          = countFound;
            CountNotFound                       = countNotFound;
            CountAdd                            = countAdd;
            CountAdded                          = countAdded;
            CountNotAdded                       = countNotAdded;
            Enabled                             = enabled;
            CountRemovedAsExpired               = countRemovedAsExpired;
            Settings                            = settings;
            CountActiveStartScanForExpiredItems = countActiveStartScanForExpiredItems;
            ActiveExpired                       = activeExpired;
         }
      }

      #region [ ISnapShotInfrastructureMonitorMemoryCache             ]
      public TimeSpan Uptime            { get; }
      public long     Count             { get; }
      public long     CountRemove       { get; }
      public long     CountFind         { get; }
      public long     CountFound        { get; }
      public long     CountNotFound     { get; }
      public long     CountAdd          { get; }
      public long     CountAdded        { get; }
      public long     CountNotAdded     { get; }
      public bool     Enabled           { get; }
      public long     CountRemovedAsExpired { get; }
      public string   Settings          { get; }
      public long     CountActiveStartScanForExpiredItems { get; }
      public bool     ActiveExpired             { get; }

      /// <summary>
      /// Copies the carried values into the properties, then registers each one under its
      /// BaseMemoryCache key. The base class receives values.Now as the snapshot time, so Uptime
      /// and the timestamp come from the same clock reading.
      /// </summary>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
       public SnapShotInfrastructureMonitorMemoryCache(IInfrastructureMonitor monitor, SnapShotValues values) : base(monitor, values.Now)
      {
         Uptime                              = values.Uptime                              ;
         Count                               = values.Count                               ;
         CountRemove                         = values.CountRemove                         ;
         CountFind                           = values.CountFind                           ;
         CountFound                          = values.CountFound                          ;
         CountNotFound                       = values.CountNotFound                       ;
         CountAdd                            = values.CountAdd                            ;
         CountAdded                          = values.CountAdded                          ;
         CountNotAdded                       = values.CountNotAdded                       ;
         Enabled                             = values.Enabled                             ;
         CountRemovedAsExpired               = values.CountRemovedAsExpired               ;
         Settings                            = values.Settings                            ;
         CountActiveStartScanForExpiredItems = values.CountActiveStartScanForExpiredItems ;
         ActiveExpired                       = values.ActiveExpired                       ;
         AddValue(WellknownSnapShotInfrastructureMonitorValues.BaseMemoryCache.Uptime                                        , Uptime                              );
         AddValue(WellknownSnapShotInfrastructureMonitorValues.BaseMemoryCache.Count                                         , Count                               );
         AddValue(WellknownSnapShotInfrastructureMonitorValues.BaseMemoryCache.CountRemove                                   , CountRemove                         );
         AddValue(WellknownSnapShotInfrastructureMonitorValues.BaseMemoryCache.CountFind                                     , CountFind                           );
         AddValue(WellknownSnapShotInfrastructureMonitorValues.BaseMemoryCache.CountFound                                    , CountFound                          );
         AddValue(WellknownSnapShotInfrastructureMonitorValues.BaseMemoryCache.CountNotFound                                 , CountNotFound                       );
         AddValue(WellknownSnapShotInfrastructureMonitorValues.BaseMemoryCache.CountAdd                                      , CountAdd                            );
         AddValue(WellknownSnapShotInfrastructureMonitorValues.BaseMemoryCache.CountAdded                                    , CountAdded                          );
         AddValue(WellknownSnapShotInfrastructureMonitorValues.BaseMemoryCache.CountNotAdded                                 , CountNotAdded                       );
         AddValue(WellknownSnapShotInfrastructureMonitorValues.BaseMemoryCache.Enabled                                       , Enabled                             );
         AddValue(WellknownSnapShotInfrastructureMonitorValues.BaseMemoryCache.CountRemovedAsExpired                         , CountRemovedAsExpired               );
         AddValue(WellknownSnapShotInfrastructureMonitorValues.BaseMemoryCache.Settings                                      , Settings                            );
         AddValue(WellknownSnapShotInfrastructureMonitorValues.BaseMemoryCache.CountActiveStartScanForExpiredItems           , CountActiveStartScanForExpiredItems );
         AddValue(WellknownSnapShotInfrastructureMonitorValues.BaseMemoryCache.ActiveExpired                                 , ActiveExpired                       );
      }
      #endregion
   }

   /// <summary>
   /// Holds the operation counters for one owning cache and builds snapshots that combine them with
   /// the owner's live state.
   /// </summary>
   protected class InfrastructureMonitorMemoryCache : BaseInfrastructureMonitor, IInfrastructureMonitorMemoryCache
   {
      /// <summary>
      /// Back reference used only to read the owner's private cache, options and settings when a
      /// snapshot is taken.
      /// </summary>
      private readonly BaseMemoryCacheSlimBinary<TObject, TIdentity>  m_owner;
      private readonly ITimeService                                   m_timeService;
      /// <summary>
      /// Counters are changed only through Interlocked.Increment, because cache operations and
      /// post-eviction callbacks may run on different threads.
      /// </summary>
      private          long                                           m_countRemove;
      private          long                                           m_countFind;
      private          long                                           m_countFound;
      private          long                                           m_countNotFound;
      private          long                                           m_countAdd;
      private          long                                           m_countAdded;
      private          long                                           m_countNotAdded;
      /// <summary>
      /// Taken from the time service at construction; Uptime is measured from this moment.
      /// </summary>
      private readonly DateTimeOffset                                 m_startTime;
      private          long                                           m_countRemovedAsExpired;

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public InfrastructureMonitorMemoryCache(Guid id, string name, string description, BaseMemoryCacheSlimBinary<TObject, TIdentity> owner, ITimeService timeService) : base(id, name, description)
      {
         m_owner       = owner;
         m_timeService = timeService;
         m_startTime   = m_timeService.Now;
      }

      /// <summary>
      /// Reads each counter separately, so a snapshot taken under load may be slightly
      /// inconsistent. For example, CountFind can be one ahead of CountFound plus CountNotFound.
      /// Count and Enabled both fall back to the disabled state (0 and false) when the owner has no
      /// cache.
      /// </summary>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      protected virtual SnapShotInfrastructureMonitorMemoryCache.SnapShotValues GetValues()
      {
         DateTimeOffset now    = m_timeService.Now;
         TimeSpan       uptime = now - m_startTime;
         // The settings text is rebuilt for every snapshot from the owner's current cache, options
         // and modes.
         string         settings = MemoryCacheSettings.GetSettingsDescription(m_owner.m_memoryCache, m_owner.m_memoryCacheOptions, m_owner.m_foundBehavior, m_owner.m_expirationTimeoutMode, m_owner.m_expirationTimeout, m_owner.m_memoryCacheSettings);
         // Stays 0 unless the owner built a MemoryCacheActive, which happens only when
         // ActiveExpired is set.
         long   countActiveStartScanForExpiredItems = 0;
         if (m_owner.m_memoryCache is MemoryCacheActive memoryCacheActive)
         {
            countActiveStartScanForExpiredItems         = memoryCacheActive.CountStartScanForExpiredItems;
         }
         return new SnapShotInfrastructureMonitorMemoryCache.SnapShotValues(now, uptime, m_owner.m_memoryCache?.Count??0, m_countRemove, m_countFind, m_countFound, m_countNotFound, m_countAdd, m_countAdded, m_countNotAdded, m_owner.m_memoryCache!=null, m_countRemovedAsExpired, settings, countActiveStartScanForExpiredItems, m_owner.m_memoryCacheSettings.ActiveExpired.Value);
      }
      /// <summary>
      /// Snapshot path: gather the values first, then wrap them with this monitor as the source.
      /// </summary>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      protected override ISnapShotInfrastructureMonitor DoGetSnapShot()
      {
         SnapShotInfrastructureMonitorMemoryCache.SnapShotValues values = GetValues();
         return new SnapShotInfrastructureMonitorMemoryCache(this, values );
      }
   #region [ IInfrastructureMonitorMemoryCache         ]
      /// <summary>
      /// The cast holds because DoGetSnapShot builds a SnapShotInfrastructureMonitorMemoryCache.
      /// </summary>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      ISnapShotInfrastructureMonitorMemoryCache IInfrastructureMonitorMemoryCache.GetSnapShot()
      {
         return (ISnapShotInfrastructureMonitorMemoryCache)DoGetSnapShot();
      }

      /// <summary>
      /// Called from DoRemovedCallback for evictions other than explicit removal or replacement.
      /// </summary>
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
      public void IncrementCountAdd()
      {
         Interlocked.Increment(ref m_countAdd);
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public void IncrementCountAdded()
      {
         Interlocked.Increment(ref m_countAdded);
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public void IncrementCountNotAdded()
      {
         Interlocked.Increment(ref m_countNotAdded);
      }
   #endregion
   }

   /// <summary>
   /// Created at the end of the constructor, after the settings fields it reads during snapshots
   /// are set.
   /// </summary>
   protected readonly                              InfrastructureMonitorMemoryCache m_memoryCacheInfrastructureMonitor;
   #endregion

   #region [ IMemoryCacheSlim                                                  ]
   
   /// <summary>
   /// Entry count reported by the underlying cache, or 0 when caching is disabled.
   /// </summary>
   public long                                     Count { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => m_memoryCache?.Count??0; }
   public bool                                     Enabled { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => m_memoryCache!=null; }

   /// <summary>
   /// CountAdd is always incremented first. It is then matched by exactly one of CountNotAdded
   /// (cache disabled) or CountAdded (set inside DoAdd), unless DoAdd throws.
   /// </summary>
   [MethodImpl(MethodImplOptions.AggressiveInlining)]
   public void Add(TIdentity identity, TObject instance)
   {
      // A null instance is rejected before any counter moves, even when caching is disabled.
      ArgumentNullException.ThrowIfNull(instance);
      m_memoryCacheInfrastructureMonitor.IncrementCountAdd();
      if (m_memoryCache==null)
      {
         m_memoryCacheInfrastructureMonitor.IncrementCountNotAdded();
         return;
      }
      DoAdd(identity, instance);
   }

   /// <summary>
   /// Counts as a find. Unlike TryGet, it never removes the entry, whatever the found-behavior
   /// mode. Under sliding expiration, the lookup through TryGetValue also refreshes the entry's
   /// access time.
   /// </summary>
   [MethodImpl(MethodImplOptions.AggressiveInlining)]
   public bool Exists(TIdentity identity)
   {
      m_memoryCacheInfrastructureMonitor.IncrementCountFind();
      if (m_memoryCache==null)
      {
         m_memoryCacheInfrastructureMonitor.IncrementCountNotFound();
         return false;
      }
      bool result = m_memoryCache.TryGetValue(identity, out _);
      if (result)
      {
         m_memoryCacheInfrastructureMonitor.IncrementCountFound();
         return result;
      }
      m_memoryCacheInfrastructureMonitor.IncrementCountNotFound();
      return result;
   }

   /// <summary>
   /// Counts one find and then one of found or not-found. With FoundBehaviorMode.Remove, a hit
   /// takes the entry out of the cache, so a second TryGet for the same identity misses. For
   /// example, Add(5, x), TryGet(5) gives true, and the next TryGet(5) gives false.
   /// </summary>
   [MethodImpl(MethodImplOptions.AggressiveInlining)]
   public bool TryGet(TIdentity identity, out TObject instance)
   {
      m_memoryCacheInfrastructureMonitor.IncrementCountFind();
      if (m_memoryCache==null)
      {
         m_memoryCacheInfrastructureMonitor.IncrementCountNotFound();
         instance = default;
         return false;
      }
      if (m_memoryCache.TryGetValue(identity, out object value))
      {
         // The value is already held in a local, so removing the entry here does not affect what
         // is returned. The resulting eviction callback carries EvictionReason.Removed and is not
         // counted as an expiry.
         if (m_foundBehavior==MemoryCacheSettings.FoundBehaviorMode.Remove)
         { 
            m_memoryCacheInfrastructureMonitor.IncrementCountRemove();
            m_memoryCache.Remove(identity);
         }
         m_memoryCacheInfrastructureMonitor.IncrementCountFound();
         // Safe to cast, because DoAdd stores only byte arrays.
         byte[] data = (byte[])value!;
         instance = DoGetObjectInstance(data);
         return true;
      }
      m_memoryCacheInfrastructureMonitor.IncrementCountNotFound();
      instance = default;
      return false;
   }

   /// <summary>
   /// Counted even when the identity is absent or caching is disabled.
   /// </summary>
   [MethodImpl(MethodImplOptions.AggressiveInlining)]
   public void Remove(TIdentity identity)
   {
      m_memoryCacheInfrastructureMonitor.IncrementCountRemove();
      m_memoryCache?.Remove(identity);
   }
   #endregion
   #region [ IDisposable                                                       ]
   public void Dispose()
   {
      Dispose(true);
      GC.SuppressFinalize(this);
   }
   /// <summary>
   /// Both the Dispose path and the finalizer path release the underlying cache through
   /// SilentDisposeAndFree.
   /// </summary>
   protected virtual void Dispose(bool disposing)
   {
      CommonWattleExtensions.SilentDisposeAndFree(ref m_memoryCache);
   }
   #endregion
   #region [ BaseMemoryCache                                                   ]
   /// <summary>
   /// Null when the settings disable caching. Every public operation checks this field before use.
   /// </summary>
   private          MemoryCache                                    m_memoryCache;
   private readonly ITimeService                                   m_timeService;
   private readonly TimeSpan                                       m_expirationTimeout;
   private readonly MemoryCacheSettings.ExpirationTimeoutMode      m_expirationTimeoutMode;
   private readonly MemoryCacheSettings.FoundBehaviorMode          m_foundBehavior;
   /// <summary>
   /// Stays null when caching is disabled; DoAdd reads SizeLimit from it only after Add has
   /// confirmed the cache exists.
   /// </summary>
   private readonly MemoryCacheOptions                             m_memoryCacheOptions;
   protected readonly bool                                         m_enabled;
   protected readonly MemoryCacheSettings                          m_memoryCacheSettings;

   /// <summary>
   /// exceptionPolicy is passed only to MemoryCacheActive, but it is required in all cases.
   /// </summary>
   [MethodImpl(MethodImplOptions.AggressiveInlining)]
   protected BaseMemoryCacheSlimBinary(ITimeService timeService, MemoryCacheSettings settings, Guid id, string name, string description, IExceptionPolicy exceptionPolicy)
   {
      ArgumentNullException.ThrowIfNull(timeService);
      ArgumentNullException.ThrowIfNull(settings);
      ArgumentNullException.ThrowIfNull(name);
      ArgumentNullException.ThrowIfNull(description);
      ArgumentNullException.ThrowIfNull(exceptionPolicy);
      m_memoryCacheSettings = settings;
      m_timeService         = timeService;
      // Disabled settings skip the whole setup block, leaving the cache, options and expiration
      // fields at their defaults.
      m_enabled             = m_memoryCacheSettings.Enabled.Value;
      if (m_enabled)
      {
         m_memoryCacheOptions                                    = new MemoryCacheOptions();
         // If no polling interval is set, ExpirationScanFrequency keeps the library default.
         if (m_memoryCacheSettings.PollingInterval?.Value != null)
         {
            m_memoryCacheOptions.ExpirationScanFrequency         = m_memoryCacheSettings.PollingInterval.Value.Value;
         }
         // Because DoAdd gives every entry a Size of 1, this limit is a maximum item count.
         m_memoryCacheOptions.SizeLimit                          = m_memoryCacheSettings.MaxItems.Value;
         // Converts a fill percentage into the share removed on compaction. For example, a
         // FillFactor of 80 gives (100-80)/100.0 = 0.2, so 20% of entries are compacted when the
         // limit is exceeded.
         m_memoryCacheOptions.CompactionPercentage               = (100-m_memoryCacheSettings.FillFactor.Value)/100.0;
         // The cache clock is driven by the same time service that DoGetMemoryCacheEntryOptions
         // uses for absolute expiry times, so both agree on the current time.
         m_memoryCacheOptions.Clock                              = new SystemClock(m_timeService);
         // ActiveExpired selects MemoryCacheActive, whose scan count appears in snapshots.
         if (m_memoryCacheSettings.ActiveExpired.Value)
         {
            m_memoryCache                                        = new MemoryCacheActive(m_memoryCacheOptions,  exceptionPolicy);
         }
         else
         {
            m_memoryCache                                        = new MemoryCache(m_memoryCacheOptions);
         }
         m_expirationTimeoutMode                                 = m_memoryCacheSettings.ExpirationMode.Value;
         m_expirationTimeout                                     = m_memoryCacheSettings.ExpirationTimeout.Value;
         m_foundBehavior                                         = m_memoryCacheSettings.FoundBehavior.Value;
      }
      // Passing this lets the monitor read the fields set above when it builds a snapshot.
      m_memoryCacheInfrastructureMonitor                         = new InfrastructureMonitorMemoryCache(id, name, description, this, m_timeService);
   }

   /// <summary>
   /// Runs only if Dispose was never called, since Dispose suppresses finalization.
   /// </summary>
   ~BaseMemoryCacheSlimBinary()
   {
      Dispose(false);
   }

   /// <summary>
   /// Must rebuild an instance from bytes produced by DoGetObjectBytes; TryGet calls it on every
   /// hit.
   /// </summary>
   protected abstract    TObject                                 DoGetObjectInstance(byte[] data);

   /// <summary>
   /// Called once per enabled Add; the returned array becomes the cached value.
   /// </summary>
   protected abstract    byte[]                                  DoGetObjectBytes(TObject instance);

   /// <summary>
   /// Builds fresh options for each entry. In absolute mode, the deadline is the time-service clock
   /// at add time plus m_expirationTimeout. For example, an add at 10:00 with a 5-minute timeout
   /// expires at 10:05 whether or not the entry is read. Both modes register DoRemovedCallback.
   /// </summary>
   [MethodImpl(MethodImplOptions.AggressiveInlining)]
   private MemoryCacheEntryOptions DoGetMemoryCacheEntryOptions()
   {
      MemoryCacheEntryOptions options = new MemoryCacheEntryOptions();
      if (m_expirationTimeoutMode==MemoryCacheSettings.ExpirationTimeoutMode.Absolute)
      {
         options.SetAbsoluteExpiration(m_timeService.Now.Add(m_expirationTimeout))
                 .RegisterPostEvictionCallback(DoRemovedCallback);
      }
      else
      {
         // Any mode other than Absolute falls through to sliding expiration, so each read through
         // TryGetValue pushes expiry out by m_expirationTimeout.
         options.SetSlidingExpiration(m_expirationTimeout)
                 .RegisterPostEvictionCallback(DoRemovedCallback);
      }
      return options;
   }

   /// <summary>
   /// Post-eviction callbacks may run off the calling thread, which is why the monitor uses
   /// Interlocked.
   /// </summary>
   [MethodImpl(MethodImplOptions.AggressiveInlining)]
   private void DoRemovedCallback(object identity, object value, EvictionReason reason, object state)
   {
      // Re-adding an existing identity replaces the entry; that is neither a removal nor an
      // expiry.
      if (reason==EvictionReason.Replaced)
      {
         return;
      }
      // Explicit removals are counted already by Remove and TryGet. Every other reason, including
      // capacity compaction, is counted as removed-as-expired.
      if (reason != EvictionReason.Removed)
      {
         m_memoryCacheInfrastructureMonitor.IncrementCountRemovedAsExpired();
      }
   }

   /// <summary>
   /// Serialization happens before the entry is created, so a throwing DoGetObjectBytes leaves the
   /// cache unchanged and CountAdded untouched.
   /// </summary>
   [MethodImpl(MethodImplOptions.AggressiveInlining)]
   protected void DoAdd(TIdentity identity, TObject instance)
   {
      byte[] data = DoGetObjectBytes(instance);
      // The entry is committed to the cache when the using block disposes it, so value, options
      // and size must all be set inside the block.
      using (ICacheEntry entry = m_memoryCache.CreateEntry(identity))
      {
         entry.SetOptions(DoGetMemoryCacheEntryOptions());
         entry.Value = data;
         // A cache with a SizeLimit requires every entry to declare a size. Setting 1 makes the
         // limit count items.
         if (m_memoryCacheOptions.SizeLimit.HasValue)
         {
            entry.Size = 1;
         }
      }
      // Reached only after the entry has been committed by the end of the using block.
      m_memoryCacheInfrastructureMonitor.IncrementCountAdded();
   }
   #endregion
}
