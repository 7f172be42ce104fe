namespace VelvaLin.Updater.Options;

/// <summary>
/// Wire format of a manifest document.
/// </summary>
public enum ManifestFormat
{
    /// <summary>
    /// Inferred from the content of the document.
    /// </summary>
    Auto = 0,

    /// <summary>Json document.</summary>
    Json = 1,

    /// <summary>
    /// Xml document of the UpdateInfo schema.
    /// </summary>
    UpdateInfoXml = 2
}
