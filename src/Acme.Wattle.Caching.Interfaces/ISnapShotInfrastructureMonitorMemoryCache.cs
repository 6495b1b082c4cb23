/*
 * A read-only view of a cache snapshot: uptime, item count, counters for removes, lookups, adds
 * and expiry, the flags for enabled and active expiry, and a settings description.
 */
using Acme.Wattle.Infrastructures.Interfaces.Monitors;

namespace Acme.Wattle.Caching.Interfaces;

/// <summary>
///   Снимок счётчиков и настроек кэша.
/// </summary>
public interface ISnapShotInfrastructureMonitorMemoryCache : ISnapShotInfrastructureMonitor
{
	TimeSpan Uptime                              { get; }
	long     Count                               { get; }
	long     CountRemove                         { get; }
	long     CountFind                           { get; }
	long     CountFound                          { get; }
	long     CountNotFound                       { get; }
	long     CountAdd                            { get; }
	/// <summary>
	/// The tests expect CountAdd to count every call and CountAdded to include an add rejected by
	/// MaxItems; a disabled cache counts its adds in CountNotAdded.
	/// </summary>
	long     CountAdded                          { get; }
	long     CountNotAdded                       { get; }
	bool     Enabled                             { get; }
	long     CountRemovedAsExpired               { get; }
	string   Settings                            { get; }
	long     CountActiveStartScanForExpiredItems { get; }
	bool     ActiveExpired                       { get; }
}
