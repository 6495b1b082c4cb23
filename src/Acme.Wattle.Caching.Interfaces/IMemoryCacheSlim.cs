namespace Acme.Wattle.Caching.Interfaces;

/// <summary>
///   Кэш объектов по идентификатору.
/// </summary>
public interface IMemoryCacheSlim<TObject, TIdentity> : IDisposable
{
	/// <summary>
	///   Монитор кэша.
	/// </summary>
	IInfrastructureMonitorMemoryCache InfrastructureMonitor { get; }
	/// <summary>
	///   Количество элементов в кэше.
	/// </summary>
	long                              Count                 { get; }
	/// <summary>
	///   Признак включённого кэша.
	/// </summary>
	bool                              Enabled               { get; }

	void Add(TIdentity identity, TObject instance);
	bool Exists(TIdentity identity);
	bool TryGet(TIdentity identity, out TObject instance);
	void Remove(TIdentity identity);
}
