using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;

namespace BrowserSeguro;

public sealed partial class MainWindow : Window
{
    // Both files live in the current profile's folder, so switching profiles switches them too.
    private string LibraryFile => Path.Combine(profileFolder, "library.dat");
    private string SnapshotPath => Path.Combine(profileFolder, "session.dat");

    private void SaveLibrary()
    {
        library.Save(LibraryFile);
        // Callers change favourites or the bar preference and rely on the bar and star following.
        RefreshFavorites();
    }

    private void SaveSessionSnapshot()
    {
        // Private tabs are never written to disk, and a session whose tabs were already discarded
        // keeps the snapshot saved before.
        if (incognito || tabs.Count == 0) return;
        try
        {
            // Only tabs the policy allows are kept; Active counts the kept tabs before the active
            // one, so it points at the active tab or, when that one is dropped, at its successor.
            var snapshot = new
            {
                Tabs = tabs.Where(p => ActivePolicy.Allows(p.Url)).ToList(),
                Active = tabs.Take(activeTab).Count(p => ActivePolicy.Allows(p.Url))
            };
            Directory.CreateDirectory(profileFolder);
            File.WriteAllBytes(SnapshotPath, Vault.Transform(JsonSerializer.SerializeToUtf8Bytes(snapshot), true));
        }
        // A failed write only loses the restore; it must never interrupt a lock.
        catch { }
    }

    /// <summary>
    /// With replace false the snapshot is read only when no tab is open, so tabs kept in memory
    /// across a lock are never duplicated. A preview run never restores an earlier run's tabs.
    /// </summary>
    private void RestoreSessionSnapshot(bool replace)
    {
        if (!replace && (tabs.Count > 0 || previewMode)) return;
        try
        {
            using var snapshot = JsonDocument.Parse(Vault.Transform(File.ReadAllBytes(SnapshotPath), false));
            // The policy may have changed since the snapshot was written, so it is applied again.
            var saved = snapshot.RootElement.GetProperty("Tabs").Deserialize<PageEntry[]>()!.Where(p => ActivePolicy.Allows(p.Url)).ToList();
            if (saved.Count == 0) return;
            tabs.Clear();
            tabs.AddRange(saved);
            activeTab = Math.Clamp(snapshot.RootElement.GetProperty("Active").GetInt32(), 0, saved.Count - 1);
            restoreTabsOnOpen = true;
        }
        // A missing or unreadable snapshot simply restores nothing.
        catch { }
    }

    private void RecordPage(string url, string title)
    {
        if (!ActivePolicy.AllowHistory || incognito || !ActivePolicy.Allows(url)) return;
        // Newest first and one entry per URL; the list keeps at most 500 entries.
        library.History.RemoveAll(p => p.Url == url);
        library.History.Insert(0, new PageEntry(url, string.IsNullOrWhiteSpace(title) ? new Uri(url).Host : title, "", DateTimeOffset.Now));
        if (library.History.Count > 500) library.History.RemoveRange(500, library.History.Count - 500);
        SaveLibrary();
    }
}
