using System.Runtime.CompilerServices;
using Acme.Wattle.DomainObjects.Interfaces;
using Acme.Wattle.Utils;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Acme.Wattle.Caching;

/// <inheritdoc />
/// <summary>
///   Провайдер кэширования с принудительным удалением устаревших элементов выборочным поиском.
/// </summary>
public class MemoryCacheActive : MemoryCache
{
	private readonly IExceptionPolicy      m_exceptionPolicy;
	private          long                  m_countStartScanForExpiredItems;
	private          System.Timers.Timer?  m_timerStartScanForExpiredItems;

	//
	// ▶ Конструкторы
	//
	public MemoryCacheActive(IOptions<MemoryCacheOptions> optionsAccessor, IExceptionPolicy exceptionPolicy)
		: base(optionsAccessor)
	{
		m_exceptionPolicy = exceptionPolicy ?? throw new ArgumentNullException(nameof(exceptionPolicy));
		Initialize(optionsAccessor);
	}

	public MemoryCacheActive(IOptions<MemoryCacheOptions> optionsAccessor, ILoggerFactory loggerFactory, IExceptionPolicy exceptionPolicy)
		: base(optionsAccessor, loggerFactory)
	{
		// Unlike the other constructor, this one does not check exceptionPolicy for null, so a
		// null only surfaces when the handler tries to report an error.
		m_exceptionPolicy = exceptionPolicy;
		Initialize(optionsAccessor);
	}

	public long CountStartScanForExpiredItems => m_countStartScanForExpiredItems;

	//
	// ▶ Методы
	//
	protected override void Dispose(bool disposing)
	{
		base.Dispose(disposing);
		// Base disposal runs first, then the timer is freed and the field cleared, which stops the
		// handler from restarting it.
		CommonWattleExtensions.SilentDisposeAndFree(ref m_timerStartScanForExpiredItems);
	}

	//
	// ▶ Внутренняя реализация
	//
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	private void Initialize(IOptions<MemoryCacheOptions> optionsAccessor)
	{
		const double  reserve = 2.0;                                                                     // Резерв для выполнения запроса активной очистки кэша
		
		// AutoReset is off, so the timer fires once per start and the handler restarts it itself.
		// The interval is the scan frequency plus 2 ms, so the forced lookup lands just after the
		// frequency has passed.
		m_timerStartScanForExpiredItems = new System.Timers.Timer { Interval = optionsAccessor.Value.ExpirationScanFrequency.TotalMilliseconds + reserve, AutoReset = false };
		m_timerStartScanForExpiredItems.Elapsed += TimerStartScanForExpiredItemsOnElapsed;
		m_timerStartScanForExpiredItems.Start();
	}

	private void TimerStartScanForExpiredItemsOnElapsed(object? sender, System.Timers.ElapsedEventArgs e)
	{
		const string  dummy = "";                                                                        // Ключ по которому мы заставим кэш выполнить сканирование
		
		try
		{
			//
			// Причина принудительного перезапуска таймера следующая:
			//
			// Для таймера Interval определяет интервал сканирования, но AutoReset переключает его в однократный и его
			// целостность обеспечивается ЛИШЬ функцией TryGetValue (если не расширить MemoryCache, в любом случае)!
			// Т.е. основной поток должен вызвать GET чтобы возобновить просмотр ключей с истёкшим сроком годности.
			// ------------------------------
			// Остальное не так уж и важно, но мы это отметим здесь:
			// В следствии принудительного перезапуска таймера, в целях экономии ресурсов на ничегонеделание лучше
			// снизить частоту сканирования устаревших ключей, т.е. Interval *чуть* увеличить. Я увеличил на 2мс.
			//
			Interlocked.Increment(ref m_countStartScanForExpiredItems);

			if (m_timerStartScanForExpiredItems is not null)
			{
				// A lookup on any key, even one that is absent, lets MemoryCache check whether
				// ExpirationScanFrequency has passed and start its expired-entry scan. Without it
				// an idle cache would keep expired entries until the next real access.
				TryGetValue(dummy, out object? _);
				// Restarts the one-shot timer. The null-conditional covers Dispose clearing the
				// field between the check and this call.
				m_timerStartScanForExpiredItems?.Start();
			}
		}
		catch (Exception ex)
		{
			// Errors are routed to the exception policy. A failure inside the policy is swallowed
			// so that nothing escapes the timer thread.
			try
			{
				m_exceptionPolicy.Notfy(ex);
			}
			catch {}
		}
	}
}
