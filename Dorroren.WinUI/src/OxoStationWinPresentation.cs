/*
 * Picks the bank figure to display on each tick. Normally that is the bank minus any count-up
 * still remaining. When a win is presented first, the win is shown for 600 ms, then the bank
 * climbs from its pre-win value in 10p steps every 100 ms. State carries across calls and is reset
 * if elapsed time goes backwards.
 */
namespace Dorroren.WinUI;

public sealed class OxoStationWinPresentation
{
	internal const long WinHoldMilliseconds = 600L;

	internal const long BankStepMilliseconds = 100L;

	private int _lastRemainingPence;

	private int _presentedWinPence;

	private int _bankBeforeWinPence;

	private int _targetBankPence;

	private long _holdUntilMs;

	private long _lastElapsedMs = -1L;

	private bool _active;

	public int SelectShownBankPence(long elapsedMs, int bankPence, int winPence, int countUpRemainingPence, bool presentWinBeforeBank)
	{
		if (_lastElapsedMs >= 0 && elapsedMs < _lastElapsedMs)
		{
			Reset();
		}
		_lastElapsedMs = elapsedMs;
		int num = Math.Max(0, bankPence);
		int num2 = Math.Max(0, winPence);
		int num3 = Math.Max(0, countUpRemainingPence);
		if (!presentWinBeforeBank)
		{
			_lastRemainingPence = num3;
			_active = false;
			if (num3 > 0)
			{
				return Math.Max(0, num - num3);
			}
			return num;
		}
		// A new win starts when the remaining count-up appears from zero or rises above the
		// previous call's value.
		if (num2 > 0 && num3 > 0 && (_lastRemainingPence <= 0 || num3 > _lastRemainingPence))
		{
			_presentedWinPence = num2;
			_targetBankPence = num;
			_bankBeforeWinPence = Math.Max(0, num - num2);
			_holdUntilMs = elapsedMs + WinHoldMilliseconds;
			_active = true;
		}
		_lastRemainingPence = num3;
		if (!_active)
		{
			if (num3 > 0)
			{
				return Math.Max(0, num - num3);
			}
			return num;
		}
		if (elapsedMs < _holdUntilMs)
		{
			return _presentedWinPence;
		}
		// With 200 before the win and a target of 250, 50 ms past the hold gives step 1, showing
		// 210. At 400 ms it reaches step 5, showing 250, and the presentation ends.
		long num4 = (elapsedMs - _holdUntilMs) / BankStepMilliseconds + 1;
		int num5 = (int)Math.Min(_targetBankPence, _bankBeforeWinPence + num4 * 10);
		if (num5 >= _targetBankPence)
		{
			_active = false;
		}
		return num5;
	}

	private void Reset()
	{
		_lastRemainingPence = 0;
		_presentedWinPence = 0;
		_bankBeforeWinPence = 0;
		_targetBankPence = 0;
		_holdUntilMs = 0L;
		_active = false;
	}
}
