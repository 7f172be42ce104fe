namespace VelvaLin.Updater.Options;

/// <summary>
/// Payload form of a manifest file's pieces.
/// </summary>
public enum PackageFormat
{
    Raw,
    Zip
}
