/*
 * Specializes the base memory cache for entries that wrap an object with its identity. The
 * constructor takes time and exception services from the entry-point context, generating an id
 * when none is given.
 */
using Acme.Wattle.DomainObjects.Interfaces;

namespace Acme.Wattle.Caching;

public class DefaultMemoryCache<TObject, TIdentity> : BaseMemoryCache<MemoryCacheObject<TObject, TIdentity>, TIdentity>
	where TObject : class
{
	//
	// ▶ Конструкторы
	//
	public DefaultMemoryCache(IEntryPointContext entryPointContext, MemoryCacheSettings settings,
	                          string name, string? description = null, Guid? id = null)
		: base(entryPointContext.TimeService, settings, id ?? Guid.NewGuid(), name, description ?? string.Empty, entryPointContext.ExceptionPolicy)
	{
	}

	/// <summary>
	/// Each entry's key is the identity already stored in its wrapper, so no separate key is built.
	/// </summary>
	protected override TIdentity DoGetIdentity(MemoryCacheObject<TObject, TIdentity> instance) => instance.Identity;
}
