/*
 * Installs, detects and removes a set of apps listed in a remote JSON array, and keeps two
 * user-chosen folders (install base and data root) in the current user's registry. The constructor
 * restores both paths and starts the list fetch on a pool thread; once parsed, each entry's
 * IsInstalled is derived from whether its exe exists under the install base. Installing downloads
 * each checked app into its own subfolder, then adds all-users shortcuts and an uninstall registry
 * entry. Work runs off the UI thread, and every UI change is marshalled back through the
 * Dispatcher, which is why SetStatus and most updates go through InvokeAsync.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

namespace ModemInstaller;

public partial class MainWindow : Window
{
    /// <summary>
    /// The environment variable, when set, replaces the default list address; it is read once, at
    /// type initialisation.
    /// </summary>
    private static readonly string AppsUrl = Environment.GetEnvironmentVariable("MODEMINSTALLER_APPS_URL") ?? "https://apps.example/versions/main/Apps";
    /// <summary>
    /// One client is shared by the list fetch, icon fetches and exe downloads, so the ten-minute
    /// timeout applies to each of them.
    /// </summary>
    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromMinutes(10) };
    /// <summary>
    /// Per-user registry subkey holding only InstallPath and DataPath; Create and Load helpers all
    /// use this same path.
    /// </summary>
    private const string RegKey  = @"SOFTWARE\FenteBex\ModemInstaller";

    /// <summary>
    /// Replaced as a whole by LoadAppsAsync from a pool thread; until then it is empty, so handlers
    /// that loop over it do nothing.
    /// </summary>
    private List<AppEntry> _apps = [];

    public MainWindow()
    {
        InitializeComponent();
        // Both boxes are filled from the registry before the app list exists, so no
        // installed-state check can run yet.
        PathBox.Text     = LoadInstallPath();
        DataPathBox.Text = LoadDataPath();
        // Not awaited: the fetch runs on the thread pool and reaches the UI only through
        // Dispatcher calls inside LoadAppsAsync.
        Task.Run(LoadAppsAsync);
    }

    // ── run UI work on a real STA thread (avoids deadlock with STA main thread) ──

    private static void RunSta(Action action, int timeoutMs = 15000)
    {
        // Any exception from the action is swallowed. Join waits at most timeoutMs, after which
        // the caller continues even if the thread is still working. IsBackground keeps a stuck
        // thread from holding the process open.
        var t = new Thread(() =>
        {
            try { action(); } catch { }
        }) { IsBackground = true };
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        t.Join(timeoutMs);
    }

    // ── network ───────────────────────────────────────────────────────────────

    private static async Task<string> FetchNoCacheAsync(string url)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        req.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true, NoStore = true };
        req.Headers.Pragma.ParseAdd("no-cache");
        using var resp = await _http.SendAsync(req).ConfigureAwait(false);
        // A non-success status throws here, and the caller turns that into the "could not load"
        // message.
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
    }

    // ── helpers ───────────────────────────────────────────────────────────────

    /// <summary>Returns names of any known apps whose process is currently running.</summary>
    private List<string> GetRunningApps()
    {
        // Called on a pool thread from BrowseData_Click; it only reads _apps and queries
        // processes, with no UI access.
        var running = new List<string>();
        foreach (var app in _apps)
            if (IsRunning(app.ExeName))
                running.Add(app.Name);
        return running;
    }

    private static bool IsUnder(string baseDir, string path)
    {
        // An empty base resolves to the current directory. A trailing separator is appended so
        // that base "C:\A" matches "C:\A\B" but not the sibling "C:\AB".
        string root = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir);
        if (!root.EndsWith(Path.DirectorySeparatorChar))
            root += Path.DirectorySeparatorChar;
        string full = Path.GetFullPath(path);
        // The strict length test makes a path equal to the base count as outside. For example,
        // base "C:\A" with path "C:\A\" gives full "C:\A\", which has the same length as root and
        // returns false.
        return full.Length > root.Length && full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsRunning(string exeName)
    {
        // Process names carry no extension, so "tool.exe" is looked up as "tool". An empty ExeName
        // yields an empty name and is reported as not running.
        string processName = Path.GetFileNameWithoutExtension(exeName);
        if (string.IsNullOrEmpty(processName)) return false;
        var procs = Process.GetProcessesByName(processName);
        // Each returned Process holds a handle, so all of them are disposed whether or not the
        // count check succeeds.
        try   { return procs.Length > 0; }
        finally { foreach (var p in procs) p.Dispose(); }
    }

    // ── registry ──────────────────────────────────────────────────────────────

    private static string LoadInstallPath()
    {
        try
        {
            // A missing key, a missing value, a non-string value and any registry exception all
            // give the same fixed default.
            using var key = Registry.CurrentUser.OpenSubKey(RegKey);
            return key?.GetValue("InstallPath") as string
                ?? @"C:\Program Files\FenteBex";
        }
        catch { return @"C:\Program Files\FenteBex"; }
    }

    private static string LoadDataPath()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RegKey);
            // The default is a fixed folder under the roaming ApplicationData folder. It is used
            // for a missing or non-string value and for any exception.
            return key?.GetValue("DataPath") as string
                ?? Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "FenteBex_Data");
        }
        catch { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FenteBex_Data"); }
    }

    private static void SaveInstallPath(string path)
    {
        // CreateSubKey opens the key or creates it. Failures are ignored, so a save triggered by
        // typing never raises.
        try { using var key = Registry.CurrentUser.CreateSubKey(RegKey); key.SetValue("InstallPath", path); } catch { }
    }

    private static void SaveDataPath(string path)
    {
        try { using var key = Registry.CurrentUser.CreateSubKey(RegKey); key.SetValue("DataPath", path); } catch { }
    }

    // ── app loading ───────────────────────────────────────────────────────────

    private async Task LoadAppsAsync()
    {
        try
        {
            // The flow is fetch, parse every element, start icon loads, then hand the list to the
            // UI. A failure in any step before the UI handoff ends in the catch below.
            string json = await FetchNoCacheAsync(AppsUrl).ConfigureAwait(false);
            var entries = JsonSerializer.Deserialize<List<JsonElement>>(json) ?? [];
            // ParseEntry throws when "name" or "description" is absent, so one malformed entry
            // fails the whole list.
            _apps = entries.Select(ParseEntry).ToList();

            // Icon loads are started without being awaited. Each one later sets its own bitmap
            // through the Dispatcher, so cards can appear before their icons.
            foreach (var app in _apps)
                if (!string.IsNullOrEmpty(app.Icon))
                    LoadIconAsync(app);

            // CheckInstalled reads PathBox, so it runs on the UI thread. It also runs before
            // ItemsSource is set, so the first render already shows installed state.
            await Dispatcher.InvokeAsync(() =>
            {
                CheckInstalled();
                AppItems.ItemsSource  = _apps;
                AppList.Visibility    = System.Windows.Visibility.Visible;
                LoadingText.Visibility = System.Windows.Visibility.Collapsed;
                BtnInstall.IsEnabled  = true;
            });
        }
        catch
        {
            // Only the message changes; the list stays hidden and BtnInstall keeps whatever
            // enabled state it had.
            await Dispatcher.InvokeAsync(
                () => LoadingText.Text = "Could not load app list. Check your connection.");
        }
    }

    private void CheckInstalled()
    {
        // Example: base "D:\Apps", SubDir "Foo" and ExeName "foo.exe" mark the app installed when
        // "D:\Apps\Foo\foo.exe" exists. An empty ExeName makes the path a folder, so File.Exists
        // is false.
        string basePath = PathBox.Text.Trim();
        foreach (var app in _apps)
            app.IsInstalled = File.Exists(Path.Combine(basePath, app.SubDir, app.ExeName));
    }

    private static AppEntry ParseEntry(JsonElement e)
    {
        // GetProperty throws on a missing required key, and GetString throws on a non-string
        // value; JSON null gives null and falls back to the default. SubDir falls back to the
        // name, so two entries with the same name share one folder.
        return new AppEntry
        {
            Name         = e.GetProperty("name").GetString() ?? "",
            Description  = e.GetProperty("description").GetString() ?? "",
            Color        = TryGet(e, "color") ?? "#5865f2",
            Initial      = TryGet(e, "initial") ?? "?",
            InitialColor = TryGet(e, "initialColor") ?? "White",
            Icon         = TryGet(e, "icon"),
            SubDir       = TryGet(e, "subDir") ?? e.GetProperty("name").GetString() ?? "",
            ExeUrl       = TryGet(e, "exeUrl") ?? "",
            ExeName      = TryGet(e, "exeName") ?? "",
            Disabled     = e.TryGetProperty("disabled", out JsonElement d) && d.ValueKind == JsonValueKind.True,
            RunAfterInstall = e.TryGetProperty("runAfterInstall", out JsonElement r) && r.ValueKind == JsonValueKind.True
        };
    }

    /// <summary>
    /// An absent key gives null, and so does a JSON null. A number or object throws
    /// InvalidOperationException from GetString.
    /// </summary>
    private static string? TryGet(JsonElement e, string key)
        => e.TryGetProperty(key, out var v) ? v.GetString() : null;

    private async Task LoadIconAsync(AppEntry app)
    {
        try
        {
            // On any failure the app keeps no bitmap and nothing is reported.
            var bytes = await _http.GetByteArrayAsync(app.Icon!).ConfigureAwait(false);
            var bmp = new BitmapImage();
            bmp.BeginInit();
            bmp.StreamSource = new MemoryStream(bytes);
            // OnLoad reads the whole stream during EndInit. Freeze then makes a bitmap built on a
            // pool thread usable by the UI thread.
            bmp.CacheOption = BitmapCacheOption.OnLoad;
            bmp.EndInit();
            bmp.Freeze();
            await Dispatcher.InvokeAsync(() => { app.IconBitmap = bmp; app.NotifyIconChanged(); });
        }
        catch { }
    }

    // ── UI events ─────────────────────────────────────────────────────────────

    private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove is only valid while the left button is down, and it throws
        // InvalidOperationException otherwise.
        if (e.LeftButton == MouseButtonState.Pressed)
            DragMove();
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

    private void PathBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // Each keystroke saves the trimmed non-empty text and, once the list has loaded,
        // recomputes installed state against the new base.
        string p = PathBox.Text.Trim();
        if (p.Length > 0) SaveInstallPath(p);
        if (_apps.Count > 0) CheckInstalled();
    }

    // ── app selection ─────────────────────────────────────────────────────────

    private void AppCard_Click(object sender, MouseButtonEventArgs e)
    {
        if (sender is System.Windows.Controls.Border { DataContext: AppEntry app })
        {
            // Disabled and already-installed cards ignore clicks, so they can never become checked
            // from here.
            if (!app.Disabled && !app.IsInstalled)
                app.IsChecked = !app.IsChecked;
        }
    }

    private async void DeleteApp_Click(object sender, RoutedEventArgs e)
    {
        // There are up to three confirmations, with a running-process check between the first and
        // second. Backing out at any dialog leaves everything untouched.
        if (sender is not System.Windows.Controls.Button { DataContext: AppEntry app })
            return;

        var result = MessageBox.Show(
            $"Are you sure you want to delete {app.Name}?",
            "Uninstall", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (result != MessageBoxResult.Yes) return;

        // The process query runs on a pool thread so that the dialog sequence does not block the
        // UI while it enumerates.
        bool running = await Task.Run(() => IsRunning(app.ExeName));
        if (running)
        {
            MessageBox.Show($"{app.Name} is currently running. Close it first, then try again.",
                "Uninstall", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        result = MessageBox.Show(
            $"Delete {app.Name}'s data too?\n\nYes - also remove saved settings and cache\nNo - keep the data",
            "Delete data?", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
        if (result == MessageBoxResult.Cancel) return;

        // Yes means remove data as well, No means keep it, and Cancel has already returned above.
        bool deleteData = result == MessageBoxResult.Yes;
        var confirm = MessageBox.Show(
            $"Last chance - permanently delete {app.Name}{(deleteData ? " and its data" : "")}?",
            "Confirm", MessageBoxButton.OKCancel, MessageBoxImage.Warning);
        if (confirm != MessageBoxResult.OK) return;

        await UninstallAppAsync(app, deleteData);
    }

    private async Task UninstallAppAsync(AppEntry app, bool deleteData)
    {
        string basePath = PathBox.Text.Trim();
        // The data root comes from the registry rather than from DataPathBox; the two agree
        // whenever the text-changed save has run.
        string dataRoot = LoadDataPath();
        // This second data location is always the fixed folder under roaming AppData, independent
        // of the configured data root.
        string appData  = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FenteBex");

        Progress.Visibility   = System.Windows.Visibility.Collapsed;
        StatusText.Visibility = System.Windows.Visibility.Visible;
        SetStatus($"Removing {app.Name}…");

        try
        {
            await Task.Run(() =>
            {
                // An empty SubDir makes appDir equal the base, and IsUnder then returns false, so
                // the base folder itself is never deleted. A SubDir that climbs out with ".." is
                // rejected the same way.
                string appDir = Path.Combine(basePath, app.SubDir);
                if (IsUnder(basePath, appDir) && Directory.Exists(appDir))
                    Directory.Delete(appDir, recursive: true);

                foreach (string lnk in new[]
                {
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu), "Programs", app.Name + ".lnk"),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), app.Name + ".lnk")
                })
                {
                    // Only the two shortcut paths that CreateShortcuts writes are removed; a
                    // failure on one does not stop the other.
                    try { if (File.Exists(lnk)) File.Delete(lnk); } catch { }
                }

                // With throwOnMissingSubKey set to false, a missing key is not an error. Other
                // failures, such as lacking rights under LocalMachine, are ignored.
                try { Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + app.Name, false); } catch { }

                if (deleteData)
                {
                    // Each candidate folder is checked against its own root, so an empty SubDir
                    // never removes either root.
                    foreach (var (root, dataPath) in new[]
                    {
                        (dataRoot, Path.Combine(dataRoot, app.SubDir)),
                        (appData,  Path.Combine(appData,  app.SubDir))
                    })
                    {
                        try { if (IsUnder(root, dataPath) && Directory.Exists(dataPath)) Directory.Delete(dataPath, recursive: true); } catch { }
                    }
                }
            }).ConfigureAwait(false);

            // After ConfigureAwait(false) this code runs on a pool thread, so app state and
            // CheckInstalled are updated through the Dispatcher.
            await Dispatcher.InvokeAsync(() => { app.IsChecked = false; CheckInstalled(); });
            SetStatus($"✓ {app.Name} removed.");
            // The success message stays up for 2.5 seconds before the status line is hidden.
            await Task.Delay(2500).ConfigureAwait(false);
            await Dispatcher.InvokeAsync(() => StatusText.Visibility = System.Windows.Visibility.Collapsed);
        }
        catch (Exception ex)
        {
            // Only the directory deletion can reach here; shortcut, registry and data steps catch
            // their own errors.
            SetStatus("Remove failed: " + ex.Message);
        }
    }

    private async void Browse_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new System.Windows.Forms.FolderBrowserDialog
        {
            Description          = "Choose install location (FenteBex will be appended)",
            SelectedPath         = PathBox.Text,
            UseDescriptionForTitle = true,
        };
        using (dlg)
        {
            if (dlg.ShowDialog(new Win32Owner(this)) != System.Windows.Forms.DialogResult.OK)
                return;

            // A fixed subfolder name is always appended to the chosen folder, so picking "D:\Apps"
            // yields a base one level below it.
            string chosen = Path.Combine(dlg.SelectedPath.Trim(), "FenteBex");

            // The probe creates the folder as a side effect. A positive result only warns: the
            // path is still accepted below.
            bool needsAdmin = await Task.Run(() => PathNeedsAdmin(chosen));
            if (needsAdmin)
            {
                MessageBox.Show(
                    "That folder requires admin rights.\n\n" +
                    "Apps installed there won't be able to write data when running normally.\n\n" +
                    "Consider a folder under C:\\Users or C:\\ProgramData instead.",
                    "Permission Warning",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }

            PathBox.Text = chosen;
            // Setting PathBox.Text may already refresh state through TextChanged; this call makes
            // the refresh unconditional.
            CheckInstalled();
        }
    }

    private async void Install_Click(object sender, RoutedEventArgs e)
    {
        // Each checked, enabled app is handled in order, with prepare, download and finish steps.
        // Progress is split into equal slices, one per app, and the first failure stops the loop.
        var selected = _apps.Where(a => a.IsChecked && !a.Disabled).ToList();
        if (selected.Count == 0) return;

        string basePath = PathBox.Text.Trim();

        BtnInstall.IsEnabled  = false;
        Progress.Value        = 0;
        Progress.Visibility   = System.Windows.Visibility.Visible;
        StatusText.Visibility = System.Windows.Visibility.Visible;
        DoneText.Visibility   = System.Windows.Visibility.Collapsed;

        try
        {
            for (int i = 0; i < selected.Count; i++)
            {
                var    app     = selected[i];
                string appDir  = Path.Combine(basePath, app.SubDir);
                string exeDest = Path.Combine(appDir, app.ExeName);
                // The exe must also sit inside appDir, so an ExeName with directory parts that
                // escape the folder is rejected along with a bad SubDir.
                if (!IsUnder(basePath, appDir) || !IsUnder(appDir, exeDest))
                    throw new InvalidDataException($"Invalid install path for {app.Name}.");

                // 1. Directory + permissions — off UI thread
                SetStatus($"Preparing {app.Name}…");
                // After this await, execution stays on pool threads until the final Dispatcher
                // call, which is why SetStatus marshals.
                await Task.Run(() =>
                {
                    Directory.CreateDirectory(appDir);
                    GrantWriteAccess(appDir);
                }).ConfigureAwait(false);

                SetStatus($"Downloading {app.Name}…");
                // A failed or partial download is deleted before the exception is rethrown to the
                // outer catch. If File.Delete itself throws, that exception replaces the original.
                try { await DownloadWithProgress(app.ExeUrl, exeDest, i, selected.Count).ConfigureAwait(false); }
                catch { File.Delete(exeDest); throw; }

                // 2. Shortcuts + registry — return to thread pool immediately,
                //    STA work happens on its own dedicated thread (not captured here)
                SetStatus($"Finishing {app.Name}…");
                // CreateShortcuts blocks this pool thread for up to 15 seconds while its STA
                // thread works. Registration happens afterwards, even if the shortcuts timed out.
                await Task.Run(() =>
                {
                    CreateShortcuts(exeDest, app.Name);
                    RegisterUninstaller(app.Name, appDir, exeDest);
                }).ConfigureAwait(false);
            }

            // On success BtnInstall is not re-enabled; only the error path turns it back on.
            await Dispatcher.InvokeAsync(() =>
            {
                Progress.Value        = 100;
                StatusText.Visibility = System.Windows.Visibility.Collapsed;
                DoneText.Visibility   = System.Windows.Visibility.Visible;
                CheckInstalled(); // refresh installed state
            });

            // Launch follows the refresh and is limited to apps whose exe is present.
            // UseShellExecute starts it through the shell, and launch failures are ignored.
            foreach (var app in selected.Where(a => a.RunAfterInstall))
            {
                string exeDest = Path.Combine(basePath, app.SubDir, app.ExeName);
                if (File.Exists(exeDest))
                {
                    try { Process.Start(new ProcessStartInfo(exeDest) { UseShellExecute = true }); }
                    catch { }
                }
            }
        }
        catch (Exception ex)
        {
            // The status line shows the first exception's message, and the button is re-enabled so
            // a retry is possible.
            SetStatus($"Error: {ex.Message}");
            await Dispatcher.InvokeAsync(() => BtnInstall.IsEnabled = true);
        }
    }

    private void DataPathBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // Only non-empty text is saved, so clearing the box keeps the previous stored path.
        string p = DataPathBox.Text.Trim();
        if (p.Length > 0) SaveDataPath(p);
    }

    private async void BrowseData_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new System.Windows.Forms.FolderBrowserDialog
        {
            Description            = "Choose data location (FenteBex_Data will be appended)",
            SelectedPath           = DataPathBox.Text,
            UseDescriptionForTitle = true
        };
        using (dlg)
        {
            if (dlg.ShowDialog(new Win32Owner(this)) != System.Windows.Forms.DialogResult.OK) return;

            string oldPath = DataPathBox.Text.Trim();
            // As with the install base, a fixed folder name is always appended to the chosen
            // folder.
            string newPath = Path.Combine(dlg.SelectedPath.Trim(), "FenteBex_Data");

            // Selecting the current location is a no-op. A new location nested inside the old one
            // is refused, because the copy would walk into its own output.
            if (string.Equals(oldPath, newPath, StringComparison.OrdinalIgnoreCase)) return;
            if (IsUnder(oldPath, newPath))
            {
                MessageBox.Show("The new data location can't be inside the current one.\n\nChoose a folder outside it.",
                    "Data Location", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Running apps may hold files open, so the move is refused while any listed exe has a
            // live process.
            var running = await Task.Run(GetRunningApps);
            if (running.Count > 0)
            {
                MessageBox.Show(
                    $"These apps are running and may block the move:\n\n{string.Join(", ", running)}\n\nClose them and try again.",
                    "Apps Running", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The box is updated before the move, and MoveDataAsync resets it to oldPath if the
            // move fails.
            DataPathBox.Text = newPath;
            await MoveDataAsync(oldPath, newPath);
        }
    }

    private async Task MoveDataAsync(string oldPath, string newPath)
    {
        // With nothing to move, only the new path is stored.
        if (!Directory.Exists(oldPath))
        {
            SaveDataPath(newPath);
            return;
        }

        SetStatus("Moving data…");
        await Dispatcher.InvokeAsync(() => StatusText.Visibility = System.Windows.Visibility.Visible);

        try
        {
            await Task.Run(() =>
            {
                Directory.CreateDirectory(newPath);
                // Folders are mirrored first, then files are copied with overwrite, and the old
                // tree is deleted last. Each target path is built by replacing oldPath inside the
                // source path.
                foreach (string dir  in Directory.GetDirectories(oldPath, "*", SearchOption.AllDirectories))
                    Directory.CreateDirectory(dir.Replace(oldPath, newPath));
                foreach (string file in Directory.GetFiles(oldPath, "*.*", SearchOption.AllDirectories))
                    File.Copy(file, file.Replace(oldPath, newPath), overwrite: true);
                Directory.Delete(oldPath, recursive: true);
            }).ConfigureAwait(false);

            // The new path is stored only after the copy and the delete both succeed.
            SaveDataPath(newPath);
            SetStatus("✓ Data moved.");
            await Task.Delay(2000).ConfigureAwait(false);
            await Dispatcher.InvokeAsync(() => StatusText.Visibility = System.Windows.Visibility.Collapsed);
        }
        catch (Exception ex)
        {
            SetStatus($"Move failed: {ex.Message}");
            await Dispatcher.InvokeAsync(() => DataPathBox.Text = oldPath);
        }
    }

    // ── admin check ───────────────────────────────────────────────────────────

    private static bool PathNeedsAdmin(string path)
    {
        try
        {
            // Only UnauthorizedAccessException counts as needing admin; any other failure, such as
            // a bad drive, reports false.
            string probe = Path.Combine(path, "__permtest__");
            Directory.CreateDirectory(path);
            File.WriteAllText(probe, "");
            File.Delete(probe);
            return false;
        }
        catch (UnauthorizedAccessException) { return true; }
        catch { return false; }
    }

    // ── download ──────────────────────────────────────────────────────────────

    private async Task DownloadWithProgress(string url, string dest, int idx, int total)
    {
        // ResponseHeadersRead returns once headers arrive, so the body can be streamed to disk and
        // progress reported while it downloads.
        using var resp = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
        resp.EnsureSuccessStatusCode();

        // When the server sends no length, size is -1, and only the final end-of-slice update
        // below is posted.
        long size = resp.Content.Headers.ContentLength ?? -1L;
        await using var src = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false);
        await using var dst = File.Create(dest);

        const int chunk = 81920;
        var buf = new byte[chunk];
        long done = 0;
        // Each app gets an equal slice of the bar. For example, with total 4 each slice is 25, and
        // half of app index 1 done gives 25 + 0.5 × 25 = 37.5.
        double slice = 100.0 / total;
        var throttle = System.Diagnostics.Stopwatch.StartNew();

        int read;
        while ((read = await src.ReadAsync(buf).ConfigureAwait(false)) > 0)
        {
            await dst.WriteAsync(buf.AsMemory(0, read)).ConfigureAwait(false);
            done += read;
            // Updates are posted at most once every 100 ms. The posts are fire-and-forget, so the
            // copy loop never waits on the UI.
            if (size > 0 && throttle.ElapsedMilliseconds >= 100)
            {
                throttle.Restart();
                double pct = (idx * slice) + (double)done / size * slice;
                Dispatcher.InvokeAsync(() => Progress.Value = pct);
            }
        }

        // The bar is set to the end of this app's slice even when no intermediate update was
        // posted.
        double endPct = (idx + 1) * slice;
        Dispatcher.InvokeAsync(() => Progress.Value = endPct);
    }

    // ── permissions ───────────────────────────────────────────────────────────

    private static void GrantWriteAccess(string dir)
    {
        try
        {
            // Grants the built-in Users group Modify on the folder, inherited by subfolders and
            // files, so apps can write there without elevation. Any failure is ignored.
            var dirInfo  = new DirectoryInfo(dir);
            var security = dirInfo.GetAccessControl();
            var usersSid = new System.Security.Principal.SecurityIdentifier(
                System.Security.Principal.WellKnownSidType.BuiltinUsersSid, null);
            security.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
                usersSid,
                System.Security.AccessControl.FileSystemRights.Modify,
                System.Security.AccessControl.InheritanceFlags.ContainerInherit  |
                System.Security.AccessControl.InheritanceFlags.ObjectInherit,
                System.Security.AccessControl.PropagationFlags.None,
                System.Security.AccessControl.AccessControlType.Allow));
            dirInfo.SetAccessControl(security);
        }
        catch { }
    }

    // ── shortcuts + registry (run on its own STA thread) ─────────────────────

    private static void CreateShortcuts(string exePath, string appName)
    {
        // These are the all-users Start Menu Programs and public desktop paths, the same two paths
        // UninstallAppAsync deletes.
        string startMenu = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu),
            "Programs", appName + ".lnk");
        string desktop = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory),
            appName + ".lnk");

        // Create both shortcuts on a dedicated STA thread — avoids the deadlock
        // caused by trying to marshal back to the (already-STA) main thread
        RunSta(() =>
        {
            foreach (string lnk in new[] { startMenu, desktop })
                MakeShortcut(exePath, lnk);
        });
    }

    /// <summary>Late-bound WScript.Shell — no NuGet dependency. Must run on an STA thread.</summary>
    private static void MakeShortcut(string target, string lnkPath)
    {
        // The shell object is created late-bound from its ProgID, and the method returns quietly
        // if the ProgID or instance is missing. The parent folder is created first, then
        // TargetPath and WorkingDirectory are set and Save is called. Both COM objects are
        // released in finally whatever the outcome.
        object? shell = null, lnk = null;
        try
        {
            var t = Type.GetTypeFromProgID("WScript.Shell");
            if (t == null) return;
            shell = Activator.CreateInstance(t);
            if (shell == null) return;

            Directory.CreateDirectory(Path.GetDirectoryName(lnkPath)!);

            lnk = t.InvokeMember("CreateShortcut",
                      System.Reflection.BindingFlags.InvokeMethod, null, shell, [lnkPath]);
            if (lnk == null) return;

            var lt = lnk.GetType();
            lt.InvokeMember("TargetPath",
                System.Reflection.BindingFlags.SetProperty, null, lnk, [target]);
            lt.InvokeMember("WorkingDirectory",
                System.Reflection.BindingFlags.SetProperty, null, lnk, [Path.GetDirectoryName(target) ?? ""]);
            lt.InvokeMember("Save",
                System.Reflection.BindingFlags.InvokeMethod, null, lnk, null);
        }
        catch { }
        finally
        {
            try { if (lnk   != null) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(lnk);   } catch { }
            try { if (shell != null) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell); } catch { }
        }
    }

    private static void RegisterUninstaller(string name, string dir, string exe)
    {
        try
        {
            // The key is named by the app name, which is the same key UninstallAppAsync deletes.
            // UninstallString runs the app's own exe with "--uninstall". NoModify and NoRepair are
            // set as DWORD 1, and any failure, such as no write access under LocalMachine, is
            // ignored.
            using var key = Registry.LocalMachine.CreateSubKey(
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + name);
            key.SetValue("DisplayName",     name);
            key.SetValue("Publisher",       "FenteBex");
            key.SetValue("DisplayIcon",     exe);
            key.SetValue("InstallLocation", dir);
            key.SetValue("UninstallString", $"\"{exe}\" --uninstall");
            key.SetValue("NoModify",        1, RegistryValueKind.DWord);
            key.SetValue("NoRepair",        1, RegistryValueKind.DWord);
        }
        catch { }
    }

    // ── status helper ─────────────────────────────────────────────────────────

    private void SetStatus(string msg)
        => Dispatcher.InvokeAsync(() => StatusText.Text = msg);
}
