/*
 * Declares a check reporting whether one detection hint locates a given game.
 */
namespace GarleTro.WareDetection
{
    public interface IGameHintDiscoverer
    {
        bool Discover(Game game, GameDetectionHint hint);
    }
}
