/*
 * Numbers the lamps on the lamp board, with zero kept for no lamp.
 */
namespace Dorroren.WinUI.PacDrive
{
    public enum PacDriveLampId
    {
        /// <summary>
        /// The values after None count up from 1, Start=1 through InsertCoin=12.
        /// </summary>
        None = 0,
        Start,
        AutoStart,
        Collect,
        Cancel,
        BankCollect,
        Hold1,
        Hold2,
        Hold3,
        NudgesRemaining1,
        NudgesRemaining2,
        NudgesRemaining3,
        InsertCoin,
    }
}
