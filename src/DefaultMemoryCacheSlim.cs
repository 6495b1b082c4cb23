/*
 * Offers two ways to build the slim cache. The context-based constructor pulls the time service
 * and exception policy from the entry-point context and forwards them to the second constructor,
 * so both paths end in the same base call.
 */
using Acme.Wattle.DomainObjects.Interfaces;

namespace Acme.Wattle.Caching;

public partial class DefaultMemoryCacheSlim<TObject, TIdentity> : BaseMemoryCacheSlim<TObject, TIdentity>
{
	//
	// ▶ Конструкторы
	//
	public DefaultMemoryCacheSlim(IEntryPointContext entryPointContext, MemoryCacheSettings settings,
	                              string name, string? description = null, Guid? id = null)
		: this(entryPointContext.TimeService, entryPointContext.ExceptionPolicy, settings, name, description, id)
	{
	}

	/// <summary>
	/// A missing id becomes a fresh Guid and a null description an empty string before the base
	/// receives them.
	/// </summary>
	public DefaultMemoryCacheSlim(ITimeService timeService, IExceptionPolicy exceptionPolicy, MemoryCacheSettings settings,
	                              string name, string? description = null, Guid? id = null)
		: base(timeService, settings, id ?? Guid.NewGuid(), name, description ?? string.Empty, exceptionPolicy)
	{
	}
}
