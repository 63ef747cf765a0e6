/*
 * Describes a partial settings update as an immutable record whose init-only properties
 * System.Text.Json reads and writes under the snake_case names given by JsonPropertyName. Most
 * settings are nullable, so a change can carry only the fields it touches. A setting whose own
 * value can be empty pairs that value with a separate plain bool flag, because null already means
 * no change. Callers build one with an object initializer or the ChooseDownloadFolder shortcut,
 * and can derive variants with a with expression.
 */
using System.Text.Json.Serialization;

namespace BrivaTia.Client;

/// <summary>
/// 설정 변경 요청 본문. field 별로 명시적 의미:
///
/// - 미전송 (null) → 변경 없음
/// - 명시 (값) → 해당 값
/// - clear_* 플래그 → 해당 nullable 필드를 명시적 null 로
/// </summary>
public sealed record SettingsChange
{
    // ── LAN / 기본 ──

    [JsonPropertyName("device_name")]
    public string? DeviceName { get; init; }

    [JsonPropertyName("lan_visible")]
    public bool? LanVisible { get; init; }

    [JsonPropertyName("listen_port")]
    public int? ListenPort { get; init; }

    [JsonPropertyName("approval_window_secs")]
    public int? ApprovalWindowSecs { get; init; }

    // ── 받기 위치 ──

    [JsonPropertyName("download_dir")]
    public string? DownloadDir { get; init; }

    /// <summary>
    /// This is a plain bool, so every instance carries it, false unless set. The record does not
    /// stop DownloadDir and this flag from being set together.
    /// </summary>
    [JsonPropertyName("clear_download_dir")]
    public bool ClearDownloadDir { get; init; }

    // ── 점검 / 보관 ──

    [JsonPropertyName("check_interval")]
    public string? CheckInterval { get; init; }

    [JsonPropertyName("queue_retention")]
    public string? QueueRetention { get; init; }

    [JsonPropertyName("history_retention")]
    public string? HistoryRetention { get; init; }

    [JsonPropertyName("history_text_excerpt")]
    public bool? HistoryTextExcerpt { get; init; }

    /// <summary>
    /// Unlike the neighbouring settings this is a plain bool, not a nullable one, so it is never
    /// absent and defaults to false.
    /// </summary>
    [JsonPropertyName("history_clear_confirmed")]
    public bool HistoryClearConfirmed { get; init; }

    [JsonPropertyName("guest_resume_window_secs")]
    public int? GuestResumeWindowSecs { get; init; }

    // ── 페어링 서비스 ──

    [JsonPropertyName("pairing_service_enabled")]
    public bool? PairingServiceEnabled { get; init; }

    [JsonPropertyName("pairing_service_url")]
    public string? PairingServiceUrl { get; init; }

    [JsonPropertyName("clear_pairing_service_url")]
    public bool ClearPairingServiceUrl { get; init; }

    // ── 중간 연결대 ──

    [JsonPropertyName("reflector_address")]
    public string? ReflectorAddress { get; init; }

    [JsonPropertyName("clear_reflector_address")]
    public bool ClearReflectorAddress { get; init; }

    [JsonPropertyName("internet_reachable")]
    public bool? InternetReachable { get; init; }

    // ── LAN 찾기 ──

    [JsonPropertyName("lan_browse")]
    public bool? LanBrowse { get; init; }

    /// <summary>
    /// This is a plain bool beside the nullable LanBrowse, so it defaults to false rather than
    /// being left unset. The record itself does not tie the two together.
    /// </summary>
    [JsonPropertyName("lan_browse_follows_visible")]
    public bool LanBrowseFollowsVisible { get; init; }

    // ── 파일 기록 ──

    [JsonPropertyName("collision_rule")]
    public CollisionRule? CollisionRule { get; init; }

    [JsonPropertyName("preserve_mtime")]
    public bool? PreserveMtime { get; init; }

    // ── 전송 ──

    [JsonPropertyName("send_limit_bps")]
    public long? SendLimitBps { get; init; }

    /// <summary>
    /// This follows the same value-plus-flag pattern as the download folder: SendLimitBps sets a
    /// limit, and this flag asks for none.
    /// </summary>
    [JsonPropertyName("clear_send_limit")]
    public bool ClearSendLimit { get; init; }

    [JsonPropertyName("receive_limit_bps")]
    public long? ReceiveLimitBps { get; init; }

    [JsonPropertyName("clear_receive_limit")]
    public bool ClearReceiveLimit { get; init; }

    [JsonPropertyName("max_parallel_transfers")]
    public int? MaxParallelTransfers { get; init; }

    [JsonPropertyName("keep_partial_on_cancel")]
    public bool? KeepPartialOnCancel { get; init; }

    [JsonPropertyName("port_mapping_enabled")]
    public bool? PortMappingEnabled { get; init; }

    // ── 자동 받기 ──

    [JsonPropertyName("ask_before_receiving")]
    public bool? AskBeforeReceiving { get; init; }

    [JsonPropertyName("auto_accept_trusted")]
    public bool? AutoAcceptTrusted { get; init; }

    [JsonPropertyName("auto_accept_text")]
    public bool? AutoAcceptText { get; init; }

    [JsonPropertyName("open_folder_after_receive")]
    public bool? OpenFolderAfterReceive { get; init; }

    [JsonPropertyName("auto_accept_max_bytes")]
    public long? AutoAcceptMaxBytes { get; init; }

    /// <summary>
    /// This is the no-limit flag for AutoAcceptMaxBytes. As a plain bool it is false unless set,
    /// and nothing here keeps it apart from a value in that field.
    /// </summary>
    [JsonPropertyName("no_auto_accept_max_bytes")]
    public bool NoAutoAcceptMaxBytes { get; init; }

    [JsonPropertyName("auto_accept_budget_bytes")]
    public long? AutoAcceptBudgetBytes { get; init; }

    /// <summary>
    /// This follows the same no-limit pattern as NoAutoAcceptMaxBytes, for the budget in
    /// AutoAcceptBudgetBytes.
    /// </summary>
    [JsonPropertyName("no_auto_accept_budget_bytes")]
    public bool NoAutoAcceptBudgetBytes { get; init; }

    /// <summary>
    /// 받기 위치만 고른 폴더로 바꾸는 변경을 만든다.
    /// </summary>
    public static SettingsChange ChooseDownloadFolder(string folder) => new() { DownloadDir = folder };
}
