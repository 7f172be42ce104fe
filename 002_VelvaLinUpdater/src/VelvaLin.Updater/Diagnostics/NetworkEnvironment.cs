namespace VelvaLin.Updater.Diagnostics;

/// <summary>İnternet çekmeyen makinede zaten her şey boşlanır; çıktının başına gelir (bkz. C-38).</summary>
public sealed record NetworkEnvironment
{
    public bool NetworkAvailable { get; init; }
    public IReadOnlyList<string> Adapters { get; init; } = [];

    /// <summary>İsmi VPN'e benzeyenler. Fortinet/Cisco'da sistem proxy'si boş olabiliyor, bu yüzden yalnız ona bakmak yanıltıyor.</summary>
    public IReadOnlyList<string> VpnAdapters { get; init; } = [];

    public IReadOnlyList<string> DnsServers { get; init; } = [];

    /// <summary>Sistem proxy'si; <c>http://dahili:8080</c> ya da <c>PAC: ...</c>.</summary>
    public string? Proxy { get; init; }
}

/// <summary>Tüm döküm. <see cref="Checks"/> sırayla, <see cref="SupportReport"/> bunu basar.</summary>
public sealed record DiagnosticResult
{
    public required DateTimeOffset StartedUtc { get; init; }
    public required int DurationMs { get; init; }
    public required ConnectionVerdict Verdict { get; init; }

    /// <summary>Yalnızca bir hizmetin tamamı erişilemezken anlamlı; alt adres değiliz, ayrı ayrı denendik.</summary>
    public FailedStage BlockStage { get; init; }

    /// <summary>En patlak servisten (Manifest'i aldıysak). Otoritatif süredir (S-43).</summary>
    public int? ClockSkewSeconds { get; init; }

    public required NetworkEnvironment Network { get; init; }
    public required IReadOnlyList<TargetCheck> Checks { get; init; }
}
