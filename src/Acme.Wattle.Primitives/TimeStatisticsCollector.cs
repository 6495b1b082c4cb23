namespace Acme.Wattle.Primitives;

/// <summary>
///   Сборщик статистики длительностей, безопасный для нескольких потоков.
/// </summary>
public class TimeStatisticsCollector
{
	private readonly object    m_lock = new();
	private readonly TimeSpan  m_step;
	private          DateTime  m_intervalStart;
	private          long      m_count;
	private          TimeSpan  m_min;
	private          TimeSpan  m_max;
	private          TimeSpan  m_total;

	//
	// ▶ Конструкторы
	//
	/// <summary>
	///   <paramref name="step" /> — интервал сбора статистики: ноль копит её с момента создания,
	///   положительный начинает её заново, когда с начала интервала прошло столько времени.
	/// </summary>
	public TimeStatisticsCollector(TimeSpan step)
	{
		m_step          = step;
		m_intervalStart = DateTime.UtcNow;
	}

	//
	// ▶ Методы
	//
	public void AddTime(TimeSpan time)
	{
		lock (m_lock)
		{
			DoStartIntervalIfElapsed();
			if (m_count == 0 || time < m_min)
				m_min = time;
			if (m_count == 0 || time > m_max)
				m_max = time;
			m_total += time;
			m_count++;
		}
	}

	public TimeStatistics GetStatistics()
	{
		lock (m_lock)
		{
			DoStartIntervalIfElapsed();
			return new TimeStatistics(m_count, m_min, m_max, m_count == 0 ? TimeSpan.Zero : m_total / m_count);
		}
	}

	//
	// ▶ Внутренняя реализация
	//
	private void DoStartIntervalIfElapsed()
	{
		var now = DateTime.UtcNow;
		if (m_step <= TimeSpan.Zero || now - m_intervalStart < m_step)
			return;

		m_intervalStart = now;
		m_count         = 0;
		m_min           = m_max = m_total = TimeSpan.Zero;
	}
}
