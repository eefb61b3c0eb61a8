/*
 * Opens an archive, lists its files as checkable rows, and extracts the checked ones on a
 * background task with progress and cancellation. Opening clears the rows and asks ArchiveService
 * for the list, passing the typed password. Each row's change event feeds UpdateSelection, which
 * rewrites the status line and, through UpdateButtons, the button states. _cts is both the cancel
 * handle and the sign that an extraction is running, so Open and Extract stay off until the
 * finally block clears it.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using Microsoft.Win32;

namespace SureUnzip;

/// <summary>
/// Interaction logic for MainWindow.xaml
/// </summary>
public partial class MainWindow : Window
{
    private readonly ObservableCollection<FileRow> _rows = [];
    private string? _archivePath;
    /// <summary>
    /// Set from the last listing and copied into each extraction, where it decides whether the
    /// password is verified first and whether an error counts as a password error.
    /// </summary>
    private bool _encrypted;
    private CancellationTokenSource? _cts; // set while an extraction runs
    private bool _selectingAll; // rows' change events wait for SelectAll's one update

    public MainWindow()
    {
        InitializeComponent();
        FileList.ItemsSource = _rows;
    }

    private void Open_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = ArchiveService.DialogFilter };
        if (dialog.ShowDialog(this) != true) return;
        if (!ArchiveService.IsSupported(dialog.FileName))
        {
            MessageBox.Show(this, $"{Path.GetFileName(dialog.FileName)} is not an archive this app can open.", Title);
            return;
        }

        // Everything is reset before listing, so a failed open leaves an empty list rather than
        // the previous archive's rows, and the UpdateSelection call turns Extract off.
        _rows.Clear();
        _archivePath = dialog.FileName;
        _encrypted = false;
        UpdateSelection();
        try
        {
            // An empty password box means no password.
            var result = ArchiveService.List(_archivePath, PasswordInput.Password);
            _encrypted = result.IsEncrypted;
            foreach (var item in result.Items)
            {
                var row = new FileRow
                {
                    Key = item.Key, Name = item.Name, Size = item.Size,
                    SizeText = ArchiveService.FormatSize(item.Size), Icon = ArchiveService.IconFor(item.Name)
                };
                // Any change to a row recounts the selection, except during SelectAll, where the
                // flag skips these calls so that N rows cost one recount instead of N.
                row.PropertyChanged += (_, _) => { if (!_selectingAll) UpdateSelection(); };
                _rows.Add(row);
            }
            UpdateSelection();
        }
        catch (Exception ex) when (ArchiveService.IsPasswordError(ex))
        {
            // The password filter is checked before the general catch, so an unreadable encrypted
            // list gives a status hint instead of an error dialog; the rows stay empty.
            StatusText.Text = "The file list is encrypted: type the password and open the archive again.";
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void SelectAll_Click(object sender, RoutedEventArgs e) => SelectAll(true);

    private void SelectNone_Click(object sender, RoutedEventArgs e) => SelectAll(false);

    private void SelectAll(bool selected)
    {
        _selectingAll = true;
        // Row changes raised here are skipped because of the flag; the single call below counts
        // the final state.
        foreach (var row in _rows) row.IsSelected = selected;
        _selectingAll = false;
        UpdateSelection();
    }

    /// <summary>Shows the checked count and size, and updates the buttons.</summary>
    private void UpdateSelection()
    {
        var chosen = _rows.Where(r => r.IsSelected).ToList();
        UpdateButtons();
        // Negative sizes are left out of the total: with checked rows of 2, 3 and -1 bytes, the
        // sum is 5.
        var size = ArchiveService.FormatSize(chosen.Where(r => r.Size >= 0).Sum(r => r.Size));
        StatusText.Text = $"{chosen.Count} of {_rows.Count} files selected ({size})"
            + (_encrypted ? ". This archive is password protected." : ".");
    }

    private async void Extract_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = "Extract to" };
        if (_archivePath is null || dialog.ShowDialog(this) != true) return;

        // Inputs are copied into locals so the background task never reads WPF controls or fields
        // that a later Open could change.
        string path = _archivePath, destination = dialog.FolderName, password = PasswordInput.Password;
        bool encrypted = _encrypted;
        var keys = _rows.Where(r => r.IsSelected).Select(r => r.Key).ToHashSet();
        // Created here so that reports run on the UI thread.
        var progress = new Progress<(int done, int total, string name)>(p =>
        {
            ExtractProgress.Maximum = p.total;
            ExtractProgress.Value = p.done;
            StatusText.Text = p.name;
        });
        // Setting _cts before UpdateButtons turns Open and Extract off and Cancel on for the whole
        // run.
        _cts = new CancellationTokenSource();
        var token = _cts.Token;
        ExtractProgress.Value = 0;
        UpdateButtons();
        try
        {
            var failed = await Task.Run(() =>
            {
                // For a password-protected archive, a wrong password throws here, before Extract
                // runs.
                if (encrypted) ArchiveService.VerifyPassword(path, password);
                return ArchiveService.Extract(path, keys, destination, progress, token, password);
            });
            // failed holds the keys that could not be decoded: 5 chosen with 1 failed reports 4
            // extracted.
            StatusText.Text = $"Extracted {keys.Count - failed.Count} files to {destination}.";
            if (failed.Count > 0)
                MessageBox.Show(this, "These files use a compression method that can't be decoded:\n" + string.Join("\n", failed),
                    Title, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        catch (OperationCanceledException)
        {
            StatusText.Text = "Extraction cancelled.";
        }
        catch (Exception ex) when (ArchiveService.IsPasswordError(ex, encrypted))
        {
            // The filter receives the copied encrypted flag, so errors such as a CRC mismatch
            // count as a wrong password only for a protected archive.
            StatusText.Text = "Wrong password: type it again and extract again.";
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // This runs after every outcome, so the buttons always return to the idle state; the
            // null check in Cancel_Click makes a late click do nothing.
            _cts.Dispose();
            _cts = null;
            UpdateButtons();
        }
    }

    /// <summary>
    /// This only requests cancellation; Extract has to observe the token, and the
    /// OperationCanceledException catch reports the result.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e) => _cts?.Cancel();

    /// <summary>While an extraction runs only Cancel is on; otherwise Extract needs a checked row.</summary>
    private void UpdateButtons()
    {
        OpenButton.IsEnabled = _cts is null;
        CancelButton.IsEnabled = _cts is not null;
        ExtractButton.IsEnabled = _cts is null && _rows.Any(r => r.IsSelected);
    }
}
