/*
 * Answers whether the game is running for a given client directory.
 */
namespace VelvaLin.Updater.Abstractions;

public interface IGameProcessDetector
{
    bool IsGameRunning(string clientDirectory);
}
