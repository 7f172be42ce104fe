namespace VelvaLin.Updater.Exceptions;

/// <summary>The client cannot be changed while the game runs from its folder.</summary>
public sealed class GameRunningException : UpdaterException
{
    /// <summary>
    /// Fixed text that the player sees as is.
    /// </summary>
    public GameRunningException()
        : base("Игра запущена — закройте её, чтобы обновить клиент.")
    {
    }
}
