using Acme.Wattle.Infrastructures.Interfaces.Monitors;

namespace Acme.Wattle.Infrastructures.Monitors;

/// <summary>
///   Базовый снимок: монитор, время и значения по именам.
/// </summary>
public abstract class BaseSnapShotInfrastructureMonitor : ISnapShotInfrastructureMonitor
{
	private readonly Dictionary<string, object?>  m_values = new();

	//
	// ▶ Конструкторы
	//
	protected BaseSnapShotInfrastructureMonitor(IInfrastructureMonitor monitor, DateTimeOffset now)
	{
		Monitor = monitor;
		Now     = now;
	}

	//
	// ▶ Свойства
	//
	public IInfrastructureMonitor               Monitor { get; }
	public DateTimeOffset                       Now     { get; }
	public IReadOnlyDictionary<string, object?> Values  => m_values;

	//
	// ▶ Методы
	//
	/// <summary>
	///   Сохраняет значение под его именем; описание не хранится.
	/// </summary>
	protected void AddValue(string name, object? value, string? description = null) => m_values[name] = value;
}
