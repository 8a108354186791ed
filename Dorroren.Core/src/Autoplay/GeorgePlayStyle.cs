/*
 * How the autoplayer ("George") plays: the best strategy, or refusing every win it is offered
 * (an experiment to watch the compensator). Settings keep it by name.
 */
namespace Dorroren.Core.Autoplay;

/// <summary>The autoplayer's play style.</summary>
public enum GeorgePlayStyle
{
    BestStrategy,
    RejectWins,
}
