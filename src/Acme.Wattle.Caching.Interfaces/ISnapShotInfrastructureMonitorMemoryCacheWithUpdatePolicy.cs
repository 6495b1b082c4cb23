using Acme.Wattle.Primitives;

namespace Acme.Wattle.Caching.Interfaces;

/// <summary>
///   Снимок кэша с политикой обновления: подозрительные идентификаторы и времена добавления.
/// </summary>
public interface ISnapShotInfrastructureMonitorMemoryCacheWithUpdatePolicy : ISnapShotInfrastructureMonitorMemoryCache
{
	long           CountSuspectIdentities { get; }
	long           CountNotFoundAsSuspect { get; }
	long           CountNotAddedByLock    { get; }
	TimeStatistics TimeAdded              { get; }
	TimeStatistics TimeNotAdded           { get; }
	TimeStatistics TimeNotAddedByLock     { get; }
	string         Comments               { get; }
}
