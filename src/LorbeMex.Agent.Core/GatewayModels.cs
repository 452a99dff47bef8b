namespace LorbeMex.Agent.Core;

/// <summary>
/// Классифицирует только декларативное состояние Wi-Fi-адаптера.
/// </summary>
public sealed record TetheringCapabilityAssessment(
    bool Supported,
    string? Reason);

/// <summary>
/// Компактный снимок профиля туннеля для выбора адаптера.
/// Core не обращается к WMI/NetworkInterface напрямую, чтобы выбор профиля
/// можно было проверять чистыми unit-тестами.
/// </summary>
public sealed record GatewayTunnelProfileCandidate(
    string? AdapterAlias,
    string AdapterId,
    bool HasConnectionProfile);

public sealed record GatewayTunnelProfileSelection(
    string? AdapterId,
    string? Reason)
{
    /// <summary>
    /// Both a nonblank ID and no reason are required, so an error selection can never look usable.
    /// </summary>
    public bool IsUsable => !string.IsNullOrWhiteSpace(AdapterId) && Reason is null;
}

public static class GatewayCapabilityMapper
{
    /// <summary>
    /// Транслирует значение TetheringCapability из WinRT-менеджера раздачи
    /// в стабильную причину. Значение <c>Enabled</c> означает лишь, что
    /// платформа советует попробовать запуск: финальный факт по-прежнему подтверждает
    /// состояние самой службы.
    /// </summary>
    public static TetheringCapabilityAssessment FromTetheringCapability(string? capability)
        => capability switch
        {
            "Enabled" => new TetheringCapabilityAssessment(true, null),
            "DisabledByGroupPolicy" => new TetheringCapabilityAssessment(false, "tethering_blocked_by_policy"),
            "DisabledByHardwareLimitation" => new TetheringCapabilityAssessment(false, "unsupported_wifi_adapter"),
            "DisabledByOperator" => new TetheringCapabilityAssessment(false, "tethering_blocked_by_operator"),
            "DisabledByRequiredAppNotInstalled" => new TetheringCapabilityAssessment(false, "required_app_missing"),
            "DisabledBySku" => new TetheringCapabilityAssessment(false, "tethering_unavailable_on_windows_sku"),
            "DisabledBySystemCapability" => new TetheringCapabilityAssessment(false, "missing_wifi_control_capability"),
            _ => new TetheringCapabilityAssessment(false, "tethering_capability_unknown")
        };
}

public static class GatewayTunnelProfileSelector
{
    /// <summary>
    /// Выбирает единственный пригодный профиль туннеля. Любая неоднозначность
    /// отбрасывается: выбор не должен угадывать между адаптерами
    /// или оставлять трафик гостей в нетуннелированном сегменте.
    /// </summary>
    public static GatewayTunnelProfileSelection SelectGalrovioTunnelProfile(
        IEnumerable<GatewayTunnelProfileCandidate> profiles)
    {
        // Take(2) is enough to tell "exactly one" from "several" without counting every candidate.
        var candidates = profiles
            .Where(candidate => candidate.HasConnectionProfile
                && string.Equals(candidate.AdapterAlias, "LorbeMex", StringComparison.OrdinalIgnoreCase))
            .Take(2)
            .ToArray();

        // Two or more matches are refused rather than picking one, so the choice is never a guess.
        return candidates.Length switch
        {
            0 => new GatewayTunnelProfileSelection(null, "galrovio_tun_profile_unavailable"),
            1 => new GatewayTunnelProfileSelection(candidates[0].AdapterId, null),
            _ => new GatewayTunnelProfileSelection(null, "multiple_galrovio_tun_profiles")
        };
    }
}
