/*
 * An abstract monitor base that fixes Id, Name and Description at construction and keeps a list of
 * child monitors. GetSnapShot hands each call to the subclass's DoGetSnapShot. AddSubMonitor
 * appends without checking for duplicates, and SubMonitors exposes the list itself, so later
 * additions show through it.
 */
using Acme.Wattle.Infrastructures.Interfaces.Monitors;

namespace Acme.Wattle.Infrastructures.Monitors;

/// <summary>
///   Базовый монитор: идентификация, вложенные мониторы и снимок от наследника.
/// </summary>
public abstract class BaseInfrastructureMonitor : IInfrastructureMonitor
{
	private readonly List<IInfrastructureMonitor>  m_subMonitors = new();

	//
	// ▶ Конструкторы
	//
	protected BaseInfrastructureMonitor(Guid id, string name, string description)
	{
		Id          = id;
		Name        = name;
		Description = description;
	}

	//
	// ▶ Свойства
	//
	public Guid                                        Id          { get; }
	public string                                      Name        { get; }
	public string                                      Description { get; }
	public IReadOnlyCollection<IInfrastructureMonitor> SubMonitors => m_subMonitors;

	//
	// ▶ Методы
	//
	public ISnapShotInfrastructureMonitor GetSnapShot() => DoGetSnapShot();

	public void AddSubMonitor(IInfrastructureMonitor monitor) => m_subMonitors.Add(monitor);

	/// <summary>
	/// In the shown subclass every call builds a new snapshot object.
	/// </summary>
	protected abstract ISnapShotInfrastructureMonitor DoGetSnapShot();
}
