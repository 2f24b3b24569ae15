/*
 * Drives a project management screen over a database of imported files, whose rows in
 * dosya_bilgileri are grouped by project name. LoadProjectsAsync fills ProjectGroups, and choosing
 * a group loads that group's file rows into ProjectFiles. The delete commands run raw SQL inside
 * one transaction on a background task: first the related record tables, then the file rows. After
 * that they patch the in-memory collections and broadcast ProjectListChangedMessage so other pages
 * can refresh. OpenFile finds a file on disk by searching a fixed list of folders, asks the user
 * when the search fails, and writes any newly found path back to the database without awaiting it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.EntityFrameworkCore;
using Serilog;
using GartaTro.UI.Messages;
using GartaTro.UI.Services;
using GartaTro.UI.Models;
using GartaTro.UI.Views;

namespace GartaTro.UI.ViewModels
{
    /// <summary>
    /// Proje Yönetimi ViewModel
    /// </summary>
    public partial class ProjectManagementViewModel : ObservableObject
    {
        /// <summary>
        /// Every operation creates its own short-lived context from this factory and disposes it
        /// when done, so no context is shared between the concurrent loads, deletes and path
        /// updates.
        /// </summary>
        private readonly IDbContextFactory<HtsDbContext> _contextFactory;
        

        /// <summary>
        /// The ObservableProperty attribute generates a public ProjectGroups property with change
        /// notification. The collection is cleared and refilled rather than replaced, so bindings
        /// keep the same instance.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<ProjectGroup> _projectGroups = new();

        /// <summary>
        /// Setting this property, including to null, triggers OnSelectedProjectGroupChanged, which
        /// reloads or clears ProjectFiles.
        /// </summary>
        [ObservableProperty]
        private ProjectGroup? _selectedProjectGroup;

        /// <summary>
        /// Holds the rows of the selected group only, newest Id first, as loaded by
        /// LoadProjectFilesAsync.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<Project> _projectFiles = new();

        /// <summary>
        /// The target of DeleteFileAsync, and the fallback target of OpenFile when no command
        /// parameter is passed.
        /// </summary>
        [ObservableProperty]
        private Project? _selectedFile;

        [ObservableProperty]
        private string _statusMessage = "Hazır";

        /// <summary>
        /// Set at the start of each load or delete and reset in its finally block, so it returns to
        /// false even when the operation fails.
        /// </summary>
        [ObservableProperty]
        private bool _isLoading;

        /// <summary>
        /// Constructor
        /// </summary>
        public ProjectManagementViewModel(IDbContextFactory<HtsDbContext> contextFactory)
        {
            _contextFactory = contextFactory;
        }

        /// <summary>
        /// Projeleri yükle
        /// </summary>
        public async Task LoadProjectsAsync()
        {
            // No guard against overlapping calls: a second load that starts while one is running
            // clears and refills the same collection.
            IsLoading = true;
            StatusMessage = "Projeler yükleniyor...";

            try
            {
                // `await using` disposes the context asynchronously when the try block ends,
                // including on an exception.
                await using var db = await _contextFactory.CreateDbContextAsync();

                // Rows with a null or empty ProjectName are excluded, so they never appear as a
                // group. RequestingAuthority and QueriedNumber come from the first row of each
                // group, so they are only meaningful if they are the same on every row of a
                // project. Example: three rows named "A" give one group with Title "A" and
                // FileCount 3.
                var projects = await db.Projects
                    .AsNoTracking()
                    .Where(p => !string.IsNullOrEmpty(p.ProjectName))
                    .GroupBy(p => p.ProjectName)
                    .Select(g => new ProjectGroup
                    {
                        Title = g.Key!,
                        FileCount = g.Count(),
                        RequestingAuthority = g.First().RequestingAuthority,
                        QueriedNumber = g.First().QueriedNumber
                    })
                    .OrderBy(pg => pg.Title)
                    .ToListAsync();

                // The whole list is replaced, so any ProjectGroup object held in
                // SelectedProjectGroup is no longer in the new list after a reload.
                ProjectGroups.Clear();
                foreach (var project in projects)
                {
                    ProjectGroups.Add(project);
                }

                StatusMessage = $"{ProjectGroups.Count} proje yüklendi";
                Log.Information("Projeler yüklendi: {Count}", ProjectGroups.Count);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Projeler yüklenirken hata oluştu");
                StatusMessage = "Hata: Projeler yüklenemedi";
                // Unlike LoadProjectFilesAsync, a failure here also tells the user through a
                // dialog, not only through the status text.
                MessageBox.Show("Projeler yüklenirken bir hata oluştu.", "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Proje dosyalarını yükle
        /// </summary>
        private async Task LoadProjectFilesAsync(string projectName)
        {
            IsLoading = true;
            StatusMessage = "Dosyalar yükleniyor...";

            try
            {
                await using var db = await _contextFactory.CreateDbContextAsync();

                // The match is exact equality on ProjectName, the same key LoadProjectsAsync
                // grouped by. Sorting by Id descending lists the highest Id first.
                var files = await db.Projects
                    .AsNoTracking()
                    .Where(p => p.ProjectName == projectName)
                    .OrderByDescending(p => p.Id)
                    .ToListAsync();

                ProjectFiles.Clear();
                foreach (var file in files)
                {
                    ProjectFiles.Add(file);
                }

                StatusMessage = $"{ProjectFiles.Count} dosya yüklendi";
            }
            catch (Exception ex)
            {
                // Failures are only logged and shown in the status text with no dialog. This
                // matters because the caller discards the returned task, so an exception that
                // escaped would not be observed.
                Log.Error(ex, "Dosyalar yüklenirken hata oluştu");
                StatusMessage = "Hata: Dosyalar yüklenemedi";
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Proje seçimi değiştiğinde
        /// </summary>
        partial void OnSelectedProjectGroupChanged(ProjectGroup? value)
        {
            if (value != null)
            {
                // Fire-and-forget: the task is discarded, and this method relies on
                // LoadProjectFilesAsync catching its own exceptions.
                _ = LoadProjectFilesAsync(value.Title);
            }
            else
            {
                // A null selection empties the file list at once, without touching the database.
                ProjectFiles.Clear();
            }
        }

        #region Delete Commands

        /// <summary>
        /// Seçili projeyi ve tüm dosyalarını sil
        /// </summary>
        [RelayCommand]
        private async Task DeleteProjectAsync()
        {
            // The guard must come before the confirmation dialog, because the message text
            // dereferences SelectedProjectGroup.
            if (SelectedProjectGroup == null)
            {
                MessageBox.Show("Lütfen silmek istediğiniz projeyi seçin.", "Uyarı", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var result = MessageBox.Show(
                $"'{SelectedProjectGroup.Title}' projesine ait tüm dosyaları ({SelectedProjectGroup.FileCount} adet) ve ilgili TÜM KAYITLARI silmek istediğinizden emin misiniz?\n\n" +
                "Bu işlem GERİ ALINAMAZ ve aşağıdaki verileri silecektir:\n" +
                "• Proje dosyaları\n" +
                "• Abone bilgileri\n" +
                "• GSM görüşme kayıtları\n" +
                "• Mesaj kayıtları\n" +
                "• İnternet kayıtları\n" +
                "• Diğer tüm ilişkili veriler",
                "Onay",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (result != MessageBoxResult.Yes) return;

            IsLoading = true;
            StatusMessage = $"'{SelectedProjectGroup.Title}' projesi ve kayıtları siliniyor...";

            try
            {
                // The group is captured before Task.Run so that the background work uses a fixed
                // title even if the selection changes while it runs.
                var targetGroup = SelectedProjectGroup;
                // deletedCount is assigned inside the lambda and read after the await, once the
                // background work has finished.
                int deletedCount = 0;

                // Arka planda hızlı toplu silme (background Task kullanarak UI donmasını engelle)
                await Task.Run(async () =>
                {
                    // The context is created inside the background task, so all database work for
                    // this delete stays on that task.
                    await using var db = await _contextFactory.CreateDbContextAsync();

                    // The rows are loaded only to collect their ids and file names. AsNoTracking
                    // is used because the rows are removed with raw SQL, not through the change
                    // tracker.
                    var projectsToDelete = await db.Projects
                        .AsNoTracking()
                        .Where(p => p.ProjectName == targetGroup.Title)
                        .ToListAsync();

                    deletedCount = projectsToDelete.Count;

                    // Both lists are passed to DeleteRelatedRecordsFastAsync, which uses the file
                    // names only when there are no ids. Here the id list is non-empty whenever any
                    // row matched.
                    var projectIds = projectsToDelete.Select(p => p.Id).ToList();
                    var fileNames = projectsToDelete
                        .Select(p => p.FileName)
                        .Where(f => !string.IsNullOrEmpty(f))
                        .Cast<string>()
                        .ToList();

                    // The ids are joined into the log text so the affected rows can be traced
                    // after they are gone.
                    Log.Information("Proje siliniyor: {ProjectName}, {Count} dosya, Project IDs: {Ids}",
                        targetGroup.Title, deletedCount, string.Join(", ", projectIds));

                    // Both the related-record deletes and the file-row delete run in this
                    // transaction. If either throws, the transaction is disposed without a commit
                    // and none of the deletes take effect.
                    await using var transaction = await db.Database.BeginTransactionAsync();

                    // İlgili tüm raw verileri hızlı toplu olarak sil (Yüksek performanslı raw SQL)
                    await DeleteRelatedRecordsFastAsync(db, projectIds, fileNames);

                    // Dosya bilgilerini doğrudan raw SQL ile sil
                    var idValues = projectIds.Count > 0 ? string.Join(",", projectIds) : "0";
                    // idValues falls back to "0" so the IN list is never empty. The doubled braces
                    // in the interpolated string become the {0} placeholder, which is filled with
                    // the title as a parameter, so rows with that project name are deleted even if
                    // their ids were not collected.
                    await db.Database.ExecuteSqlRawAsync($"DELETE FROM dosya_bilgileri WHERE id IN ({idValues}) OR proje_adi = {{0}};", targetGroup.Title);

                    // The commit happens before the checkpoint, because the checkpoint must only
                    // see data that is already committed.
                    await transaction.CommitAsync();

                    // Checkpoint işlemi arka planda çalışsın
                    try
                    {
                        // A passive SQLite WAL checkpoint copies committed pages back into the
                        // main database file without waiting on other connections. Its failure is
                        // logged at Debug level only, since the delete has already committed.
                        await db.Database.ExecuteSqlRawAsync("PRAGMA wal_checkpoint(PASSIVE);");
                    }
                    catch (Exception ex) { Log.Debug(ex, "Arka plan WAL checkpoint uyarısı"); }
                });

                // UI thread üzerinde önbellekteki silinen kayıtları güncelle
                ProjectGroups.Remove(SelectedProjectGroup);
                // Setting this to null raises OnSelectedProjectGroupChanged, which clears
                // ProjectFiles. The explicit Clear on the next line repeats that step.
                SelectedProjectGroup = null;
                ProjectFiles.Clear();
                SelectedFile = null;
                StatusMessage = "Proje ve ilgili kayıtlar başarıyla ve kalıcı olarak silindi";
                Log.Information("Proje silme tamamlandı");

                // Diğer sayfalara (Analiz, Kişi ve Rehber, vb.) veritabanının güncellenmesi gerektiğini bildir
                WeakReferenceMessenger.Default.Send(new ProjectListChangedMessage(null));
                // The count shown is the number of file rows found before deletion. It does not
                // include the related records removed from the other tables.
                MessageBox.Show($"{deletedCount} dosya ve ilgili tüm kayıtlar veritabanından kalıcı olarak silindi.", "Başarılı", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Proje silinirken hata oluştu");
                StatusMessage = "Hata: Proje silinemedi";
                MessageBox.Show($"Proje silinirken bir hata oluştu: {ex.Message}", "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Seçili dosyayı ve tüm kayıtlarını sil
        /// </summary>
        [RelayCommand]
        private async Task DeleteFileAsync()
        {
            // The guard must come before the dialog, because the message text uses
            // SelectedFile.FileName.
            if (SelectedFile == null)
            {
                MessageBox.Show("Lütfen silmek istediğiniz dosyayı seçin.", "Uyarı", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var result = MessageBox.Show(
                $"'{SelectedFile.FileName}' dosyasını ve ilgili TÜM KAYITLARI silmek istediğinizden emin misiniz?\n\n" +
                "Bu işlem GERİ ALINAMAZ ve aşağıdaki verileri silecektir:\n" +
                "• Dosya kaydı\n" +
                "• Abone bilgileri\n" +
                "• GSM görüşme kayıtları\n" +
                "• Mesaj kayıtları\n" +
                "• İnternet kayıtları\n" +
                "• Diğer tüm ilişkili veriler",
                "Onay",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (result != MessageBoxResult.Yes) return;

            IsLoading = true;
            StatusMessage = $"'{SelectedFile.FileName}' dosyası ve kayıtları siliniyor...";

            try
            {
                // Id and FileName are copied to locals so the background lambda does not read
                // SelectedFile, which the UI thread may change meanwhile.
                var fileId = SelectedFile.Id;
                var fileName = SelectedFile.FileName;

                Log.Information("Dosya siliniyor: {FileName}, Project ID: {ProjectId}",
                    fileName, fileId);

                // Arka planda hızlı toplu silme (background Task kullanarak UI donmasını engelle)
                await Task.Run(async () =>
                {
                    await using var db = await _contextFactory.CreateDbContextAsync();

                    await using var transaction = await db.Database.BeginTransactionAsync();

                    // İlgili tüm raw verileri silmek
                    var fileNames = string.IsNullOrEmpty(fileName) ? new List<string>() : new List<string> { fileName! };
                    // The id list always holds this file's id, so DeleteRelatedRecordsFastAsync
                    // takes its id branch and the file-name list is not used for the deletes.
                    await DeleteRelatedRecordsFastAsync(db, new List<int> { fileId }, fileNames);

                    // Dosyayı silmek
                    await db.Database.ExecuteSqlRawAsync($"DELETE FROM dosya_bilgileri WHERE id = {fileId};");

                    // Related records and the file row are committed together. If anything fails
                    // before this point, nothing is deleted.
                    await transaction.CommitAsync();

                    // Same post-commit passive checkpoint as in DeleteProjectAsync; its failure is
                    // not treated as a failed delete.
                    try
                    {
                        await db.Database.ExecuteSqlRawAsync("PRAGMA wal_checkpoint(PASSIVE);");
                    }
                    catch (Exception ex) { Log.Debug(ex, "Arka plan WAL checkpoint uyarısı"); }
                });

                // UI thread üzerinde listelerden (ObservableCollection) sadece silinen kaydın kendisini çıkartalım.
                ProjectFiles.Remove(SelectedFile);

                // The group's count is kept in step with the database without reloading it.
                // Example: a group showing 1 file drops to 0 and is removed, and setting the
                // selection to null then clears ProjectFiles through the change hook.
                if (SelectedProjectGroup != null)
                {
                    SelectedProjectGroup.FileCount--;
                    if (SelectedProjectGroup.FileCount == 0)
                    {
                        ProjectGroups.Remove(SelectedProjectGroup);
                        SelectedProjectGroup = null;
                    }
                }

                // SelectedFile is cleared only after ProjectFiles.Remove above, because Remove
                // needs the selected instance.
                SelectedFile = null;
                StatusMessage = "Dosya ve ilgili kayıtlar başarıyla ve kalıcı olarak silindi";
                Log.Information("Dosya silme tamamlandı: {FileName}", fileName);

                // Diğer sayfalara (Analiz, Kişi ve Rehber, vb.) veritabanının güncellenmesi gerektiğini bildir
                WeakReferenceMessenger.Default.Send(new ProjectListChangedMessage(null));
                MessageBox.Show("Dosya ve ilgili tüm kayıtlar veritabanından kalıcı olarak silindi.", "Başarılı", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Dosya silinirken hata oluştu");
                StatusMessage = "Hata: Dosya silinemedi";
                MessageBox.Show($"Dosya silinirken bir hata oluştu: {ex.Message}", "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                IsLoading = false;
            }
        }

        #endregion

        #region Open Commands

        /// <summary>
        /// Import penceresini aç
        /// </summary>
        [RelayCommand]
        private void OpenImportWindow()
        {
            // Any exception from the window lookup, window creation or the dialog itself ends up
            // in the catch below.
            try
            {
                // Zaten açık olan Import penceresi varsa onu odağa al
                if (MainViewModel.TryActivateExistingWindow<ImportWindow>(null, WindowState.Maximized))
                {
                    // An existing import window is brought forward instead of opening a second
                    // one. In that case projects are not reloaded here.
                    return;
                }

                // The window comes from the application's service resolution. A null result skips
                // the dialog silently.
                var importWindow = App.GetService<ImportWindow>();
                if (importWindow != null)
                {
                    // ShowDialog blocks until the window closes, so the reload and the message
                    // below run only after the import window is gone.
                    importWindow.ShowDialog();
                    // Import sonrası projeleri yeniden yükle
                    _ = LoadProjectsAsync();
                    WeakReferenceMessenger.Default.Send(new ProjectListChangedMessage(null));
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Import penceresi açılırken hata oluştu");
                MessageBox.Show("Import penceresi açılırken bir hata oluştu.", "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Dosyayı aç (çift tıklama ile)
        /// </summary>
        [RelayCommand]
        public void OpenFile(Project? project = null)
        {
            // A file passed as the command parameter, for example from a double-click on a row,
            // takes priority over the current selection.
            var targetFile = project ?? SelectedFile;
            // At least one of FileName or FilePath must be non-blank, because ResolveFilePath
            // needs one of them to build a name to search for.
            if (targetFile == null || (string.IsNullOrWhiteSpace(targetFile.FileName) && string.IsNullOrWhiteSpace(targetFile.FilePath)))
            {
                StatusMessage = "Açılacak dosya seçilmedi.";
                return;
            }

            try
            {
                var filePath = ResolveFilePath(targetFile);

                // The Exists check is repeated here because ResolveFilePath returns null when
                // nothing is found.
                if (!string.IsNullOrEmpty(filePath) && File.Exists(filePath))
                {
                    // A path found by the folder search is stored in memory and in the database,
                    // so the next open succeeds at the first step of ResolveFilePath. The database
                    // write is not awaited.
                    if (targetFile.FilePath != filePath)
                    {
                        targetFile.FilePath = filePath;
                        _ = UpdateProjectFilePathInDbAsync(targetFile.Id, filePath);
                    }
                    // UseShellExecute opens the file with whatever application the system
                    // associates with its extension.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = filePath,
                        UseShellExecute = true
                    });
                    StatusMessage = $"Dosya açıldı: {Path.GetFileName(filePath)}";
                }
                else
                {
                    // FileName is preferred for display; otherwise the name part of FilePath is
                    // shown.
                    string displayName = !string.IsNullOrWhiteSpace(targetFile.FileName)
                        ? targetFile.FileName!
                        : Path.GetFileName(targetFile.FilePath ?? "dosya.xlsx");

                    var result = MessageBox.Show(
                        $"Dosya özgün konumunda bulunamadı:\n{displayName}\n\nDosyanın taşındığı yeni konumu seçerek açmak ister misiniz?",
                        "Dosya Bulunamadı",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Question);

                    if (result == MessageBoxResult.Yes)
                    {
                        // The dialog starts pre-filled with the expected file name, so the user
                        // only needs to move to the new folder.
                        var openDialog = new Microsoft.Win32.OpenFileDialog
                        {
                            Title = $"'{displayName}' Dosyasını Seçin",
                            FileName = displayName,
                            Filter = "Excel ve Veri Dosyaları (*.xlsx;*.xls;*.pdf;*.*)|*.xlsx;*.xls;*.pdf;*.*|Tüm Dosyalar (*.*)|*.*"
                        };

                        // Only a chosen file that exists is stored and opened. If the user
                        // cancels, nothing changes and no status is set.
                        if (openDialog.ShowDialog() == true && File.Exists(openDialog.FileName))
                        {
                            filePath = openDialog.FileName;
                            targetFile.FilePath = filePath;
                            _ = UpdateProjectFilePathInDbAsync(targetFile.Id, filePath);
                            Process.Start(new ProcessStartInfo
                            {
                                FileName = filePath,
                                UseShellExecute = true
                            });
                            StatusMessage = $"Dosya yeni konumundan açıldı: {Path.GetFileName(filePath)}";
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // targetFile is non-null here, because the null case returned before the try
                // block.
                Log.Error(ex, "Dosya açılırken hata oluştu: {FileName}", targetFile.FileName);
                MessageBox.Show($"Dosya açılırken hata oluştu:\n{ex.Message}", "Hata",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Proje dosyası fiziksel yolunu çalışma alanındaki tüm yaygın klasörlerde ve alt dizinlerde arayarak bulur.
        /// </summary>
        private string? ResolveFilePath(Project targetFile)
        {
            // 1. Mevcut kayıtlı FilePath tam uygunsa doğrudan dön
            if (!string.IsNullOrWhiteSpace(targetFile.FilePath) && File.Exists(targetFile.FilePath))
            {
                // Lookup order: stored FilePath, then FileName used as a path, then a search by
                // name across the candidate folders.
                return targetFile.FilePath;
            }

            // 2. FileName özellik yolu veya tam yolu içeriyorsa değerlendir
            if (!string.IsNullOrWhiteSpace(targetFile.FileName) && File.Exists(targetFile.FileName))
            {
                // File.Exists and GetFullPath resolve a relative FileName against the process's
                // current directory, so the stored value becomes an absolute path.
                return Path.GetFullPath(targetFile.FileName);
            }

            // 3. Sadece dosya adını al
            string? fileName = Path.GetFileName(!string.IsNullOrWhiteSpace(targetFile.FileName) ? targetFile.FileName : targetFile.FilePath);
            // Only the last part of the path is kept. For example, "C:\old\x.xlsx" becomes
            // "x.xlsx", and that name is then searched for in the other folders.
            if (string.IsNullOrWhiteSpace(fileName)) return null;

            // Trim removes stray whitespace from the project name, because it is used as a
            // subfolder name below.
            string? projectName = targetFile.ProjectName?.Trim() ?? string.Empty;

            var searchPaths = new List<string>();
            var currentDir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            // The loop covers the application directory and up to five of its parents, six levels
            // in all. For each level it adds the folder itself, Docs and Docs\Excel. The loop
            // stops early at the drive root, where Parent is null.
            for (int i = 0; i < 6 && currentDir != null; i++)
            {
                searchPaths.Add(currentDir.FullName);
                searchPaths.Add(Path.Combine(currentDir.FullName, "Docs"));
                searchPaths.Add(Path.Combine(currentDir.FullName, "Docs", "Excel"));
                currentDir = currentDir.Parent;
            }

            // The user's Desktop, Documents and Downloads folders come last, after all the
            // application-relative folders.
            var desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            var documentsPath = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            var downloadsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            searchPaths.Add(desktopPath);
            searchPaths.Add(documentsPath);
            searchPaths.Add(downloadsPath);

            // Distinct drops repeated folders, for example when Documents also appears among the
            // parent levels, so each folder is probed only once.
            foreach (var basePath in searchPaths.Distinct())
            {
                if (string.IsNullOrWhiteSpace(basePath) || !Directory.Exists(basePath)) continue;

                // Within each folder, a subfolder named after the project is tried before the
                // folder itself. For project "P" and base "C:\app" this probes "C:\app\P\x.xlsx",
                // then "C:\app\x.xlsx".
                if (!string.IsNullOrWhiteSpace(projectName))
                {
                    var subProjectPath = Path.Combine(basePath, projectName, fileName);
                    if (File.Exists(subProjectPath)) return subProjectPath;
                }

                var basePathFile = Path.Combine(basePath, fileName);
                if (File.Exists(basePathFile)) return basePathFile;
            }

            // A recursive search runs only if no shallow probe matched. It is limited to
            // candidates whose path ends in "Excel", such as the Docs\Excel entries, to keep it to
            // a few trees.
            foreach (var syncPath in searchPaths.Distinct())
            {
                if (syncPath.EndsWith("Excel", StringComparison.OrdinalIgnoreCase) && Directory.Exists(syncPath))
                {
                    try
                    {
                        // The file name is used as the search pattern, and the first match found
                        // anywhere in the subtree is returned.
                        var deepFile = Directory.GetFiles(syncPath, fileName, SearchOption.AllDirectories).FirstOrDefault();
                        if (!string.IsNullOrEmpty(deepFile) && File.Exists(deepFile)) return deepFile;
                    }
                    catch { }
                }
            }

            return null;
        }

        /// <summary>
        /// Proje dosya yolunu ana veritabanı tablosunda günceller (Daha hızlı sonraki açılışlar için).
        /// </summary>
        private async Task UpdateProjectFilePathInDbAsync(int projectId, string filePath)
        {
            try
            {
                await using var db = await _contextFactory.CreateDbContextAsync();
                // ExecuteSqlInterpolatedAsync sends the path and id as SQL parameters rather than
                // splicing them into the text.
                await db.Database.ExecuteSqlInterpolatedAsync(
                    $"UPDATE dosya_bilgileri SET dosya_yolu = {filePath} WHERE id = {projectId};");
                Log.Information("Proje dosya yolu veritabanında güncellendi: ID={Id}, Yol={Path}", projectId, filePath);
            }
            catch (Exception ex)
            {
                // Errors are logged as a warning and not rethrown. Callers discard this task, and
                // a failed update only means the file will be searched for again next time.
                Log.Warning(ex, "Proje dosya yolu veritabanında güncellenirken hata: ID={Id}", projectId);
            }
        }

        #endregion

        /// <summary>
        /// Removes the records in the eight related tables that belong to the given files, as one
        /// batch of statements on the caller's context and therefore inside the caller's
        /// transaction. When ids are present they are used and the names are ignored; names are
        /// used only when the id list is empty.
        /// </summary>
        private async Task DeleteRelatedRecordsFastAsync(HtsDbContext db, List<int> projectIds, List<string> fileNames)
        {
            // With nothing to match on, it returns without running any SQL.
            if (projectIds.Count == 0 && fileNames.Count == 0) return;

            Log.Information("🚀 İlişkili kayıtlar yüksek hızda siliniyor. Project IDs: {Ids}", string.Join(", ", projectIds));

            var sqlBuilder = new System.Text.StringBuilder();
            var parameters = new List<object>();

            // A negative SQLite cache_size is read as kibibytes, so -64000 asks for about 64 MB of
            // page cache. temp_store = MEMORY keeps temporary tables and indices in memory.
            sqlBuilder.AppendLine("PRAGMA cache_size = -64000;"); // 64MB önbellek boyutu optimizasyonu
            sqlBuilder.AppendLine("PRAGMA temp_store = MEMORY;");

            if (projectIds.Count > 0)
            {
                // The ids are integers joined with commas, for example [3, 7] gives "3,7".
                // abone_bilgileri links to files through dosya_id, and the other seven tables link
                // through case_id.
                var idsStr = string.Join(",", projectIds);
                sqlBuilder.AppendLine($"DELETE FROM abone_bilgileri WHERE dosya_id IN ({idsStr});");
                sqlBuilder.AppendLine($"DELETE FROM gsm_gorusme WHERE case_id IN ({idsStr});");
                sqlBuilder.AppendLine($"DELETE FROM mesaj_bilgileri WHERE case_id IN ({idsStr});");
                sqlBuilder.AppendLine($"DELETE FROM internet_gprs WHERE case_id IN ({idsStr});");
                sqlBuilder.AppendLine($"DELETE FROM internet_wap WHERE case_id IN ({idsStr});");
                sqlBuilder.AppendLine($"DELETE FROM sabit_telefon_gorusme WHERE case_id IN ({idsStr});");
                sqlBuilder.AppendLine($"DELETE FROM uluslararasi_gorusme WHERE case_id IN ({idsStr});");
                sqlBuilder.AppendLine($"DELETE FROM sth_gorusme WHERE case_id IN ({idsStr});");
            }
            else if (fileNames.Count > 0)
            {
                parameters.AddRange(fileNames);
                // Each name gets its own positional placeholder, and the names go into parameters
                // in the same order. For example, ["a.xlsx", "b.xlsx"] produces "{0},{1}".
                var namesStr = string.Join(",", fileNames.Select((f, i) => $"{{{i}}}"));
                sqlBuilder.AppendLine($"DELETE FROM abone_bilgileri WHERE dosya_adi IN ({namesStr});");
                sqlBuilder.AppendLine($"DELETE FROM gsm_gorusme WHERE dosya_adi IN ({namesStr});");
                sqlBuilder.AppendLine($"DELETE FROM mesaj_bilgileri WHERE dosya_adi IN ({namesStr});");
                sqlBuilder.AppendLine($"DELETE FROM internet_gprs WHERE dosya_adi IN ({namesStr});");
                sqlBuilder.AppendLine($"DELETE FROM internet_wap WHERE dosya_adi IN ({namesStr});");
                sqlBuilder.AppendLine($"DELETE FROM sabit_telefon_gorusme WHERE dosya_adi IN ({namesStr});");
                sqlBuilder.AppendLine($"DELETE FROM uluslararasi_gorusme WHERE dosya_adi IN ({namesStr});");
                sqlBuilder.AppendLine($"DELETE FROM sth_gorusme WHERE dosya_adi IN ({namesStr});");
            }

            // Toplu silme işlemini tek seferde çalıştır
            await db.Database.ExecuteSqlRawAsync(sqlBuilder.ToString(), parameters);
            // All the built statements are sent in one ExecuteSqlRawAsync call. The parameters
            // list stays empty when the id branch is used.
            Log.Information("✅ İlişkili tüm kayıtlar doğrudan veritabanından kalıcı olarak temizlendi.");
        }
    }
}
