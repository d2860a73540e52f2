namespace ForeverScout;

/// <summary>トレイアイコンの状態（色で表す）。</summary>
public enum TrayState
{
    /// <summary>通常（接続済み）: 金色。</summary>
    Normal,
    /// <summary>アップロード中: 緑。</summary>
    Uploading,
    /// <summary>エラーあり: 赤。</summary>
    Error,
}
