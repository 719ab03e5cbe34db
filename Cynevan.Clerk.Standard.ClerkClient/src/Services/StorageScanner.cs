/*
 * Holds display data for storage-cleanup entries and the counts from one clear. StorageItem raises
 * change notifications only for SizeText and Hint, so those two can be updated after the item is
 * shown, while changes to the other properties reach no bound view.
 */
namespace Cynevan.Clerk.Standard.ClerkClient.Services;


/// <summary>统计条目：名称、说明、大小、可清理状态与提示。</summary>
public sealed class StorageItem : System.ComponentModel.INotifyPropertyChanged
{
    public string Key { get; set; } = "";
    public string Label { get; set; } = "";
    public string Detail { get; set; } = "";
    public long Size { get; set; }
    /// <summary>
    /// CanClear is derived from Action and raises no event, so changing Action later does not
    /// refresh a bound CanClear.
    /// </summary>
    public bool CanClear => !string.IsNullOrEmpty(Action);
    public string Action { get; set; } = "";      // 清理动作；为空表示不可清理
    /// <summary>
    /// The event fires only when the value actually changes; SizeText shows a dash until a size is
    /// set.
    /// </summary>
    public string SizeText { get => _sizeText; set { if (_sizeText != value) { _sizeText = value; PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(SizeText))); } } }
    public string Hint { get => _hint; set { if (_hint != value) { _hint = value; PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(Hint))); } } }
    private string _sizeText = "—"; private string _hint = "";
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;   // 回写 SizeText/Hint 时通知界面
}

/// <summary>单次清理结果：已删除文件数、释放字节数、跳过（占用/权限）数。</summary>
public sealed class ClearDirResult
{
    public int Files { get; set; }
    public long Bytes { get; set; }
    public int Skipped { get; set; }
}
