namespace Acme.Wattle.Caching;

/// <summary>
/// Entries are stored wrapped in MemoryCacheObject, so the identity comes from the wrapper.
/// </summary>
public class DefaultMemoryCache<TObject, TIdentity> : BaseMemoryCache<MemoryCacheObject<TObject, TIdentity>, TIdentity>
	where TObject : class
{
	protected override TIdentity DoGetIdentity(MemoryCacheObject<TObject, TIdentity> instance) => instance.Identity;
}
