/*
 * Holds one row's display values, which are set only at creation, and a selection flag that starts
 * on and notifies listeners through PropertyChanged.
 */
using System.ComponentModel;

namespace SureUnzip;

public sealed class FileRow : INotifyPropertyChanged
{
    public required string Key { get; init; }
    public required string Name { get; init; }
    public required string SizeText { get; init; }
    public required string Icon { get; init; }
    public long Size { get; init; }
    private bool _isSelected = true; // new rows are on by default
    public bool IsSelected
    {
        get => _isSelected;
        // Fires on every assignment, even when the new value equals the old one.
        set { _isSelected = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected))); }
    }
    public event PropertyChangedEventHandler? PropertyChanged;
}
