namespace Acme.Wattle.Infrastructures.Interfaces.Monitors;

/// <summary>
///   Снимок состояния монитора.
/// </summary>
public interface ISnapShotInfrastructureMonitor
{
	/// <summary>
	///   Монитор, сделавший снимок.
	/// </summary>
	IInfrastructureMonitor               Monitor { get; }
	/// <summary>
	///   Время снимка.
	/// </summary>
	DateTimeOffset                       Now     { get; }
	/// <summary>
	///   Значения снимка по именам.
	/// </summary>
	IReadOnlyDictionary<string, object?> Values  { get; }
}
