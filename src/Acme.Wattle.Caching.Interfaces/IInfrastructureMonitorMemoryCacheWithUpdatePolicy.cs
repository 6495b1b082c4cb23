namespace Acme.Wattle.Caching.Interfaces;

/// <summary>
///   Монитор кэша с политикой обновления.
/// </summary>
public interface IInfrastructureMonitorMemoryCacheWithUpdatePolicy : IInfrastructureMonitorMemoryCache
{
	/// <summary>
	///   Монитор кэша «горячих» объектов, если он есть.
	/// </summary>
	IInfrastructureMonitorMemoryCache? InfrastructureMonitorHotCache { get; }

	/// <summary>
	///   Снимок счётчиков, времён и настроек кэша.
	/// </summary>
	new ISnapShotInfrastructureMonitorMemoryCacheWithUpdatePolicy GetSnapShot();
}
