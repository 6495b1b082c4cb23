/*
 * Adapts the application's time service to the ISystemClock interface accepted by memory cache
 * options.
 */
using Acme.Wattle.DomainObjects.Interfaces;
using Microsoft.Extensions.Internal;

namespace Acme.Wattle.Caching;

public class SystemClock : ISystemClock
{
	private readonly ITimeService  m_timeService;

	public SystemClock(ITimeService timeService)
	{
		m_timeService = timeService ?? throw new ArgumentNullException(nameof(timeService));
	}

	/// <summary>
	/// Returns the time service's Now as is, with no conversion applied.
	/// </summary>
	public DateTimeOffset UtcNow => m_timeService.Now;
}
