namespace Acme.Wattle.Infrastructures.Interfaces.Monitors;

/// <summary>
///   Монитор инфраструктурного объекта.
/// </summary>
public interface IInfrastructureMonitor
{
	Guid                                        Id          { get; }
	string                                      Name        { get; }
	string                                      Description { get; }
	/// <summary>
	///   Вложенные мониторы.
	/// </summary>
	IReadOnlyCollection<IInfrastructureMonitor> SubMonitors { get; }

	/// <summary>
	///   Снимок текущего состояния.
	/// </summary>
	ISnapShotInfrastructureMonitor GetSnapShot();
}
