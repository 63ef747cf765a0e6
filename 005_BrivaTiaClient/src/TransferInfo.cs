/*
 * An immutable record that holds one transfer's state, progress and result in init-only properties
 * for System.Text.Json to read and write. Members marked JsonIgnore are left out of the JSON.
 * DisplayName passes the whole record to TransferNames.Display. IsFinal, Progress and Started are
 * worked out from State, the byte counters and StartedAt each time they are read.
 */
using System.Text.Json.Serialization;

namespace BrivaTia.Client;

/// <summary>
/// 一次传输的快照。终止态见 <see cref="IsFinal"/>。
/// </summary>
public sealed record TransferInfo
{
  /// <summary>
  /// The string and list properties start as empty values, so they are non-null when the JSON
  /// leaves them out.
  /// </summary>
  public string TransferId { get; init; } = "";
  public TransferDirection Direction { get; init; }
  public string DeviceId { get; init; } = "";
  public string DeviceName { get; init; } = "";
  public TransferState State { get; init; }

  // —— 进度 ——
  public int EntryCount { get; init; }
  public int FileCount { get; init; }
  public long TotalBytes { get; init; }
  /// <summary>
  /// Progress divides this by TotalBytes and does not assume that it stays at or below that total.
  /// </summary>
  public long BytesDone { get; init; }
  public long SpeedBps { get; init; }
  public long? EtaSecs { get; init; }

  /// <summary>正在写/读的条目。</summary>
  public string? CurrentPath { get; init; }

  // —— 完成态填充的两个方向共用同一套结果语义 ——
  public string? Destination { get; init; }
  /// <summary>
  /// The empty collection expression makes "no saved paths" an empty list instead of null.
  /// </summary>
  public IReadOnlyList<string> SavedAs { get; init; } = [];
  public PathKind? Path { get; init; }
  public int Skipped { get; init; }
  public BeamError? Error { get; init; }
  public long StartedAt { get; init; }

  /// <summary>
  /// 发送作业 id。
  /// </summary>
  public string? JobId { get; init; }

  /// <summary>
  /// 本作业的发送尝试次数。
  /// </summary>
  public int Attempts { get; init; }

  /// <summary>
  /// 下一次退避尝试的墙上时间(unix 秒)。<c>null</c> ⇔ 不在等待退避。
  /// </summary>
  public long? NextAttemptAt { get; init; }

  /// <summary>
  /// 服务端这一刻觉得能不能续传。
  /// </summary>
  public bool Resumable { get; init; }

  /// <summary>第一次尝试时已经在对侧的字节。</summary>
  public long ResumedBytes { get; init; }

  public int SkippedExisting { get; init; }

  public int Replaced { get; init; }

  public long? AnswerBy { get; init; }

  /// <summary>本次传输的条目。</summary>
  public IReadOnlyList<string> Items { get; init; } = [];

  /// <summary>条目数。</summary>
  public int ItemCount { get; init; }

  /// <summary><c>null</c> ⇔ 不在 Ask。</summary>
  public AskReason? AskReason { get; init; }

  public bool OpenFolder { get; init; }

  public bool Verified { get; init; }

  /// <summary>终态的时间(unix 秒)。无终态 → <c>null</c>。</summary>
  public long? FinishedAt { get; init; }

  /// <summary>Files 还是 Folder。</summary>
  public TransferKind Kind { get; init; } = TransferKind.Files;

  /// <summary>传输的来去:自己发出去了,还是对端发过来了。</summary>
  public TransferOrigin? Origin { get; init; }

  /// <summary><c>false</c> 对端是正身;<c>true</c> 某访客会话。</summary>
  public bool Guest { get; init; }
  public string? GuestSessionId { get; init; }

  public Actor? By { get; init; }

  /// <summary>
  /// 传输的显示名。
  /// </summary>
  public string? Name { get; init; }

  /// <summary>顶层条目名。不落盘。</summary>
  [JsonIgnore] public IReadOnlyList<string> TopLevelNames { get; init; } = [];

  /// <summary>显示名,由 <see cref="TransferNames"/> 算出。</summary>
  [JsonIgnore]
  public string DisplayName => TransferNames.Display(this);


  /// <summary>是否已到终态。</summary>
  [JsonIgnore]
  public bool IsFinal => State is TransferState.Completed or TransferState.DirectUnavailable or TransferState.Cancelled
                              or TransferState.Failed;

  /// <summary>
  /// Returns 0 when TotalBytes is zero or negative, which avoids a division by zero. Otherwise the
  /// ratio is clamped to the range 0 to 1. For example, 50 of 200 gives 0.25, while 150 of 100
  /// gives 1.5, which is clamped to 1.
  /// </summary>
  [JsonIgnore]
  public double Progress => TotalBytes <= 0
    ? 0
    : Math.Clamp((double)BytesDone / TotalBytes, 0, 1);

  /// <summary>
  /// Worked out from StartedAt through BeamTime.FromUnix on each read. Only StartedAt is
  /// serialized.
  /// </summary>
  [JsonIgnore]
  public DateTimeOffset Started => BeamTime.FromUnix(StartedAt);
}
