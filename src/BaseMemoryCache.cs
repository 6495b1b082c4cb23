namespace Acme.Wattle.Caching;

using System;
using System.Runtime.CompilerServices;
using Acme.Wattle.Caching.Interfaces;
using Acme.Wattle.DomainObjects.Interfaces;

/// <summary>
///     Cache instance base class
/// </summary>
/// <typeparam name="TObject">Application specific object to cache</typeparam>
/// <typeparam name="TIdentity">
///     Key to access and store the application specific object. Key has also to be hashable (used in
///     a hashtable)
/// </typeparam>
public abstract class BaseMemoryCache<TObject, TIdentity>
    : BaseMemoryCacheSlim<TObject, TIdentity>,
        IMemoryCache<TObject, TIdentity>
    where TObject : class
{
    /// <summary>
    ///     Gets the identity of an instance
    /// </summary>
    /// <param name="instance">object instance</param>
    /// <returns>Identity</returns>
    protected abstract TIdentity DoGetIdentity(TObject instance);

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
    protected BaseMemoryCache(
        ITimeService timeService,
        MemoryCacheSettings settings,
        Guid id,
        string name,
        string description,
        IExceptionPolicy exceptionPolicy)
        : base(timeService, settings, id, name, description, exceptionPolicy)
    {
    }

    /// <summary>
    ///     Finalizer
    /// </summary>
    ~BaseMemoryCache() => Dispose(false);

    /// <summary>
    ///     Adds an <paramref name="instance" /> object to the cache.
    /// </summary>
    /// <param name="instance">object instance</param>
    /// <exception cref="ArgumentNullException">if <paramref name="instance" /> is null</exception>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Add(TObject instance)
    {
        // The null check comes before any counting, so a rejected null instance leaves CountAdd
        // unchanged.
        ArgumentNullException.ThrowIfNull(instance);
        m_memoryCacheInfrastructureMonitor.IncrementCountAdd();
        // This checks the settings flag captured at construction rather than m_memoryCache. When
        // caching is off, every Add still counts once in CountAdd and once in CountNotAdded.
        if (m_enabled == false)
        {
            m_memoryCacheInfrastructureMonitor.IncrementCountNotAdded();
            return;
        }
        // The key comes from the derived class. Two instances with the same identity share one
        // entry, and the later add replaces the earlier one.
        var identity = DoGetIdentity(instance);

        DoAdd(identity, instance);
    }
}
