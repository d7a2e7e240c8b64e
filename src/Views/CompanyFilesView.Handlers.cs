/*
 * Turns the user's actions on the files page into calls on the reader and then into screen state.
 * Picking a folder or a file sets the shared view and selected fields and redraws. Making a
 * folder, uploading, downloading and binning each disable their button, await the reader, then
 * either reload the whole listing through LoadAsync or report the failure. Every reader result is
 * read the same way: a null Value means failure, worded by FileWords.Describe. Page-wide outcomes
 * go to the outcome card, while errors about the form or the chosen file go to the pane.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using Dalvodor.Windows.ClientGate.Domain.Files;

namespace Dalvodor.Windows.ClientGate.Views;

public partial class CompanyFilesView
{
    private void OnFolderChanged(object sender, SelectionChangedEventArgs e)
    {
        // The Tag is the one FolderItem set: AllFiles, Bin or a FileFolder, and it becomes the
        // view. Render unhooks this handler while it rebuilds and reselects the list, so only
        // later selection changes reach it.
        if (FolderList.SelectedItem is ListBoxItem { Tag: { } tag })
        {
            view     = tag;
            // Dropping the file here means RenderFiles finds nothing to reselect in the new
            // folder, so the pane shows nothing selected.
            selected = null;
            RenderFiles();
        }
    }

    private void OnFileChanged(object sender, SelectionChangedEventArgs e)
    {
        // Null when the selection is cleared, which includes RenderFiles emptying the list while a
        // row was selected.
        selected = (FileList.SelectedItem as ListBoxItem)?.Tag as StoredFile;
        // Any file selection change, including that clear inside RenderFiles, closes the
        // new-folder form so the pane goes back to file details.
        FolderForm.Visibility = Visibility.Collapsed;
        RenderPane();
    }

    /// <summary>
    /// LoadAsync's generation counter lets this reload replace any slower one still running.
    /// </summary>
    private async void OnRefreshClicked(object sender, RoutedEventArgs e) => await LoadAsync();

    // A new folder goes inside whichever folder is open, so the scope is whatever is filling the list.
    private void OnNewFolderClicked(object sender, RoutedEventArgs e)
    {
        FolderForm.Visibility = Visibility.Visible;
        PaneTitle.Text        = "New folder";
        // Only a FileFolder view counts as a parent, so with All files or Bin open the note says
        // top level.
        PaneNote.Text         = view is FileFolder open
            ? string.Create(System.Globalization.CultureInfo.CurrentCulture,
                $"It will be made inside {open.Name}.")
            : "It will be made at the top level.";
        FolderNameInput.Clear();
        // RenderPane sees the form visible, so it clears the facts and any old error and hides the
        // file actions instead of drawing a file.
        RenderPane();
        FolderNameInput.Focus();
    }

    private void OnCancelFolderClicked(object sender, RoutedEventArgs e)
    {
        // Collapsing before RenderPane makes it draw the selected file again rather than the form.
        FolderForm.Visibility = Visibility.Collapsed;
        RenderPane();
    }

    private void OnFolderNameKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
            return;
        // Marked handled so Enter does not travel on to other handlers after starting the folder
        // request.
        e.Handled = true;
        OnMakeFolderClicked(sender, e);
    }

    private async void OnMakeFolderClicked(object sender, RoutedEventArgs e)
    {
        if (reader is null)
            return;
        // Surrounding spaces are dropped, so a name of only spaces counts as empty and is refused
        // before any call.
        var name = FolderNameInput.Text.Trim();
        if (name.Length == 0)
        {
            ShowPaneError("Give the folder a name.");
            return;
        }
        // The finally block enables it again on every path, including the early return on failure.
        MakeFolderButton.IsEnabled = false;
        try
        {
            // A null parent id, from the All files or Bin view, makes a top-level folder.
            var made = await reader.CreateFolderAsync(
                (view as FileFolder)?.FolderId, name, CancellationToken.None);
            if (made.Value is null)
            {
                ShowPaneError(FileWords.Describe(made.Failure));
                return;
            }
            FolderForm.Visibility = Visibility.Collapsed;
            // Render finds this folder again by FolderId in the fresh listing, so it is selected
            // even though this object is not the listing's own.
            view = made.Value;                            // open the folder you just made
            await LoadAsync();
            ShowOutcome(string.Create(System.Globalization.CultureInfo.CurrentCulture,
                $"Made the folder {made.Value.Name}. It is open now: upload files into it."), false);
        }
        finally
        {
            MakeFolderButton.IsEnabled = true;
        }
    }

    private async void OnUploadClicked(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title          = "Choose files to upload",
            Multiselect    = true,
            Filter         = FileTypes.DialogFilter,
            CheckFileExists = true
        };
        // ShowDialog returns a nullable bool; only an explicit true means the user confirmed the
        // choice.
        if (dialog.ShowDialog(Window.GetWindow(this)) == true)
            await UploadAsync(dialog.FileNames);
    }

    private void OnDragOver(object sender, DragEventArgs e)
    {
        // Copy is offered only for a file drop, with a listing whose storage is connected, and not
        // while Bin is open; otherwise the cursor shows no drop.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop)
                    && listing is { StorageConnected: true } && view != Bin
            ? DragDropEffects.Copy : DragDropEffects.None;
        // Marking it handled stops handlers further up from replacing the effects set here.
        e.Handled = true;
    }

    private async void OnDrop(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] dropped)
            return;
        // Checked again because OnDragOver only sets the cursor; File.Exists is false for
        // directories and vanished paths, so they drop out.
        if (listing is { StorageConnected: true } && view != Bin)
            await UploadAsync(dropped.Where(File.Exists).ToArray());
    }

    // Each file that fails is named, so one bad file never hides that the rest worked.
    private async Task UploadAsync(string[] paths)
    {
        // The reader and the folder are pinned now, so a Bind to another session or a folder
        // change during the awaits cannot redirect later files.
        var source = reader;
        // A drop of only folders leaves an empty array and returns before the UI is touched.
        if (source is null || paths.Length == 0)
            return;
        var into = view as FileFolder;
        // Render, reached through the reload below, sets it again from the listing's
        // StorageConnected.
        UploadButton.IsEnabled = false;
        Working.Visibility     = Visibility.Visible;
        var failures = new List<string>();
        var uploaded = 0;
        // Progress captures the UI thread's context, so the reader's reports land there and can
        // write ListCount, which RenderFiles overwrites after the reload.
        var progress = new Progress<string>(text => ListCount.Text = text);
        try
        {
            // Files go one at a time, and a failure is recorded rather than stopping the loop.
            foreach (var path in paths)
            {
                var result = await source.UploadAsync(path, into?.FolderId, progress,
                                                      CancellationToken.None);
                if (result.Value is not null)
                    ++uploaded;
                else
                    failures.Add($"{Path.GetFileName(path)}: {FileWords.Describe(result.Failure)}");
            }
        }
        finally
        {
            Working.Visibility = Visibility.Collapsed;
        }
        // One reload after the whole batch, not one per file.
        await LoadAsync();
        var word = uploaded == 1 ? "file" : "files";
        var where = into == null ? string.Empty : $" to {into.Name}";
        // For three paths into folder Reports with one failing: "Uploaded 2 files to Reports."
        // followed by that file's name and reason; with none uploaded it starts "Nothing was
        // uploaded."
        var sentence = uploaded == 0 ? "Nothing was uploaded."
                                     : string.Create(System.Globalization.CultureInfo.CurrentCulture,
                                         $"Uploaded {uploaded} {word}{where}.");
        // Any failure marks the outcome as a problem, even when other files were uploaded.
        ShowOutcome(failures.Count == 0 ? sentence
                        : sentence + " " + string.Join(" ", failures), failures.Count > 0);
    }

    // Saves the selected file where the user chooses and says whether that worked.
    private async void OnDownloadClicked(object sender, RoutedEventArgs e)
    {
        if (reader is null || selected is null)
            return;
        // Copied because the dialog and the await let the selection change; the download and its
        // message both use this file.
        var file = selected;
        var dialog = new SaveFileDialog
        {
            Title       = "Save the file",
            FileName    = file.Name,
            AddExtension = false
        };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true)
            return;
        DownloadButton.IsEnabled = false;
        Working.Visibility       = Visibility.Visible;
        try
        {
            var result = await reader.DownloadAsync(file, dialog.FileName, CancellationToken.None);
            // A null Value shows the failure in the warning style; otherwise the success sentence
            // in the ok style.
            ShowOutcome(result.Value is null
                            ? FileWords.Describe(result.Failure)
                            : string.Create(System.Globalization.CultureInfo.CurrentCulture,
                                $"Saved {file.Name} as {dialog.FileName}. It matched the stored file exactly. It has not been scanned for viruses."),
                        result.Value is null);
        }
        finally
        {
            DownloadButton.IsEnabled = true;
            Working.Visibility       = Visibility.Collapsed;
        }
    }

    // No confirmation: a binned file is kept, not erased.
    private async void OnBinClicked(object sender, RoutedEventArgs e)
    {
        // Captured before the await so the message names the file that was binned, whatever is
        // selected by then.
        var target = selected;
        if (reader is null || target is null)
            return;
        BinButton.IsEnabled = false;
        try
        {
            var result = await reader.BinAsync(target, CancellationToken.None);
            if (result.Value is null)
            {
                // The selection and the list stay as they were, so the user can retry.
                ShowPaneError(FileWords.Describe(result.Failure));
                return;
            }
            // Cleared before the reload so RenderFiles has nothing to reselect and the pane shows
            // nothing selected.
            selected = null;
            await LoadAsync();
            ShowOutcome(string.Create(System.Globalization.CultureInfo.CurrentCulture,
                $"Moved {target.Name} to the bin. It is kept, not erased, and can be found under Bin."),
                false);
        }
        finally
        {
            BinButton.IsEnabled = true;
        }
    }

    private void ShowPaneError(string sentence)
    {
        // RenderPane hides it again, so an error lasts until the next redraw of the pane.
        PaneError.Text       = sentence;
        PaneError.Visibility = Visibility.Visible;
    }

    private void ShowOutcome(string sentence, bool problem)
    {
        OutcomeText.Text = sentence;
        // SetResourceReference looks the brush keys up dynamically, so the card follows later
        // changes to those resources; problem picks the Warn pair over the Ok pair.
        OutcomeCard.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty,
                                         problem ? "WarnSoft" : "OkSoft");
        OutcomeCard.SetResourceReference(System.Windows.Controls.Border.BorderBrushProperty,
                                         problem ? "WarnLine" : "OkLine");
        OutcomeCard.Visibility   = Visibility.Visible;
    }
}
