/*
 * Work item that a periodic runner calls once per period.
 */
namespace Lantevan.Lss.Common.PeriodicalRunners
{
	public interface IPeriodicalRunner
	{
		void DoWork();
	}
}
