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
		int bank = Math.Max(0, bankPence);
		int win = Math.Max(0, winPence);
		int remaining = Math.Max(0, countUpRemainingPence);
		if (!presentWinBeforeBank)
		{
			_lastRemainingPence = remaining;
			_active = false;
			if (remaining > 0)
			{
				return Math.Max(0, bank - remaining);
			}
			return bank;
		}
		// A new win starts when the remaining count-up appears from zero or rises above the
		// previous call's value.
		if (win > 0 && remaining > 0 && (_lastRemainingPence <= 0 || remaining > _lastRemainingPence))
		{
			_presentedWinPence = win;
			_targetBankPence = bank;
			_bankBeforeWinPence = Math.Max(0, bank - win);
			_holdUntilMs = elapsedMs + WinHoldMilliseconds;
			_active = true;
		}
		_lastRemainingPence = remaining;
		if (!_active)
		{
			if (remaining > 0)
			{
				return Math.Max(0, bank - remaining);
			}
			return bank;
		}
		if (elapsedMs < _holdUntilMs)
		{
			return _presentedWinPence;
		}
		// With 200 before the win and a target of 250, 50 ms past the hold gives step 1, showing
		// 210. At 400 ms it reaches step 5, showing 250, and the presentation ends.
		long steps = (elapsedMs - _holdUntilMs) / BankStepMilliseconds + 1;
		int shown = (int)Math.Min(_targetBankPence, _bankBeforeWinPence + steps * 10);
		if (shown >= _targetBankPence)
		{
			_active = false;
		}
		return shown;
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
