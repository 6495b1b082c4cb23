/*
 * Constant keys for the values that cache snapshots store by name; each key equals the name of a
 * property in the snapshot interfaces. CountSuspectIdentities, CountNotFoundAsSuspect,
 * CountNotAddedByLock, the three Time keys and Comments match properties found only on the
 * update-policy snapshot; the rest match the common cache snapshot.
 */
namespace Acme.Wattle.Infrastructures.Monitors;

/// <summary>
///   Известные имена значений снимков.
/// </summary>
public static class WellknownSnapShotInfrastructureMonitorValues
{
	/// <summary>
	///   Значения снимков кэшей.
	/// </summary>
	public static class BaseMemoryCache
	{
		public const string Uptime                              = "Uptime";
		public const string Count                               = "Count";
		/// <summary>
		/// This key matches a property of the update-policy snapshot only, though it sits among the
		/// common counters.
		/// </summary>
		public const string CountSuspectIdentities              = "CountSuspectIdentities";
		public const string CountRemove                         = "CountRemove";
		public const string CountFind                           = "CountFind";
		public const string CountFound                          = "CountFound";
		public const string CountNotFound                       = "CountNotFound";
		public const string CountNotFoundAsSuspect              = "CountNotFoundAsSuspect";
		public const string CountAdd                            = "CountAdd";
		public const string CountAdded                          = "CountAdded";
		public const string CountNotAdded                       = "CountNotAdded";
		public const string CountNotAddedByLock                 = "CountNotAddedByLock";
		public const string Enabled                             = "Enabled";
		public const string CountRemovedAsExpired               = "CountRemovedAsExpired";
		/// <summary>
		/// The key for the text description of the settings, which the tests show ends with the
		/// settings as JSON.
		/// </summary>
		public const string Settings                            = "Settings";
		/// <summary>
		/// These three keys match the TimeStatistics properties of the update-policy snapshot.
		/// </summary>
		public const string TimeAdded                           = "TimeAdded";
		public const string TimeNotAdded                        = "TimeNotAdded";
		public const string TimeNotAddedByLock                  = "TimeNotAddedByLock";
		public const string Comments                            = "Comments";
		public const string CountActiveStartScanForExpiredItems = "CountActiveStartScanForExpiredItems";
		public const string ActiveExpired                       = "ActiveExpired";
	}
}
