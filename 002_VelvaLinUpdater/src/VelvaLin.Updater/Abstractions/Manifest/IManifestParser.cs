/*
 * Turns manifest text content into a game manifest object.
 */
using VelvaLin.Updater.Models;

namespace VelvaLin.Updater.Abstractions;

public interface IManifestParser
{
    GameManifest Parse(string content);
}
