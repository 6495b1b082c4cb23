using Acme.Wattle.Infrastructures.Interfaces.Monitors;

namespace Acme.Wattle.Caching.Interfaces;

/// <summary>
///   Монитор кэша.
/// </summary>
public interface IInfrastructureMonitorMemoryCache : IInfrastructureMonitor
{
	/// <summary>
	///   Снимок счётчиков и настроек кэша.
	/// </summary>
	new ISnapShotInfrastructureMonitorMemoryCache GetSnapShot();
}
