/*
 * Hosts a Leaflet map page inside WebView2 and keeps it in step with GeoMapViewModel in both
 * directions. ViewModel events (render data, focus point, focus route step, clear, location filter
 * sync and panel property changes) become ExecuteScriptAsync calls into page functions. JSON
 * messages posted by the page arrive in CoreWebView2_WebMessageReceived and become ViewModel
 * calls, PNG captures or Explorer launches. Render data raised before the page posts "mapReady"
 * waits in _pendingMapJson and is sent when that message arrives, so the order is window load,
 * WebView2 creation, navigation, then mapReady. The left and right panel columns collapse to zero
 * width and later restore a remembered width, and grid rows can be dragged onto the map. An
 * interactive guide switches tabs, opens the left panel and sets a spotlight mask inside the page
 * for each step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Globalization;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Microsoft.Web.WebView2.Core;
using GartaTro.UI.ViewModels;
using GartaTro.UI.Models.Analysis;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using System.IO;
using System.Text.Json;

namespace GartaTro.UI.Views
{
    public partial class GeoMapWindow : Window
    {
        /// <summary>
        /// Every handler reads the ViewModel through this cast of DataContext, so assigning
        /// DataContext an object of another type makes each access throw InvalidCastException.
        /// </summary>
        public GeoMapViewModel ViewModel => (GeoMapViewModel)DataContext;
        /// <summary>
        /// Records where the left button went down on the grid, relative to the window root.
        /// TrajectoryDataGrid_MouseMove measures the pointer's distance from this point against the
        /// system drag thresholds before a drag starts.
        /// </summary>
        private Point _dragStartPoint;
        /// <summary>
        /// Set to true only when the page posts "mapReady". Render requests, location filter sync
        /// and guide spotlight calls check this flag before sending script. No code in this class
        /// sets it back to false.
        /// </summary>
        private bool _isMapReady = false;
        /// <summary>
        /// Holds the newest render JSON that arrived before the map was ready. A later request
        /// overwrites an earlier one, so only the most recent payload is sent when mapReady
        /// arrives.
        /// </summary>
        private string? _pendingMapJson = null;
        /// <summary>
        /// Guards SubscribeViewModelEvents and UnsubscribeViewModelEvents so that repeated calls
        /// neither attach handlers twice nor detach handlers that were never attached.
        /// </summary>
        private bool _eventsSubscribed = false;

        /// <summary>
        /// InitializeComponent must run first because the later steps touch named XAML elements.
        /// Handlers are attached before Loaded, so ViewModel events raised before WebView2 exists
        /// are either buffered (render JSON) or skipped, because CoreWebView2 is still null.
        /// </summary>
        public GeoMapWindow(GeoMapViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;

            // ViewModel olaylarına abone ol
            SubscribeViewModelEvents();
            // At this point CoreWebView2 is still null, so this call only sizes the grid columns
            // and sends no script to the page.
            UpdateRightRoutePanelVisibility();

            // Pencere yüklendiğinde haritayı başlat
            Loaded += GeoMapWindow_Loaded;
            // Closing removes the page mask, closes the guide and detaches the ViewModel handlers,
            // so the ViewModel's events stop calling into this window.
            Closing += GeoMapWindow_Closing;

            // Etkileşimli Rehber eventleri
            GuideOverlay.StepChanged += GuideOverlay_StepChanged;
            // The guide overlay reports each step change so the window can pick a tab, open the
            // panel, set the spotlight and position the callout.
            GuideOverlay.GuideClosed += GuideOverlay_GuideClosed;
        }

        /// <summary>
        /// Aktif HTS Analiz proje adını harita ViewModel'ine aktarır.
        /// </summary>
        public void SetCurrentProject(string projectName)
        {
            // The pattern check makes this a no-op when DataContext is not a GeoMapViewModel,
            // while the ViewModel property would throw in that case.
            if (DataContext is GeoMapViewModel vm)
            {
                vm.CurrentProjectName = projectName;
            }
        }

        // --- 1. Yaşam Döngüsü ve Başlatma ---

        private GridLength _savedLeftColWidth = new GridLength(500);
        /// <summary>
        /// Widths to restore when a collapsed panel reopens. The visibility methods treat any saved
        /// value of 150 or less as unusable and fall back to 500 for the left panel or 450 for the
        /// right panel.
        /// </summary>
        private GridLength _savedRightColWidth = new GridLength(450);

        /// <summary>
        /// The WebView2 task starts without being awaited, so browser creation overlaps
        /// ViewModel.InitializeAsync, and both are awaited inside the try. InitializeWebView2Async
        /// logs its own exceptions instead of rethrowing them, so failures that reach this catch
        /// come from ViewModel initialization or the DataContext cast.
        /// </summary>
        private async void GeoMapWindow_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // WebView2 başlatmasını paralel olarak başlat
                var webViewTask = InitializeWebView2Async();

                // ViewModel henüz başlatılmadıysa ilk başlangıç yüklemesini yap
                if (!ViewModel.IsInitialized)
                {
                    // Skipped when this ViewModel instance reports that it is already initialized,
                    // which avoids a second initial load.
                    await ViewModel.InitializeAsync();
                }

                // Awaiting here lets the window finish loading only after the WebView2 setup has
                // completed or logged its failure.
                await webViewTask;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "GeoMapWindow yüklenirken hata oluştu");
                MessageBox.Show("Harita modülü başlatılırken bir sorun oluştu:\n" + ex.Message,
                    "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// The mask is cleared first, while the page can still receive script. The guide is closed
        /// next, and the event handlers are detached last.
        /// </summary>
        private void GeoMapWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            SetMapGuideMask(false);
            GuideOverlay.CloseGuide();
            UnsubscribeViewModelEvents();
        }

        /// <summary>
        /// WebView2 ortamını kullanıcı profil dizininde başlatır,
        /// HTML şablonunu yükler ve JS-C# etkileşim köprüsünü (WebMessageReceived) kurar.
        /// </summary>
        private async Task InitializeWebView2Async()
        {
            // Any failure in environment creation, directory creation or navigation is logged here
            // and not rethrown. The map then stays blank and no message box appears.
            try
            {
                // Kullanıcı profil dizininde (AppData\Local) her zaman yazılabilir bir çalışma alanı belirleniyor
                string appDataLocal = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                // The cache folder sits under the per-user LocalApplicationData folder, so it does
                // not depend on write access to the application folder.
                string userDataPath = Path.Combine(appDataLocal, "GartaTro", "WebView2_Cache");

                // CreateDirectory does nothing when the folder already exists, so this call is
                // harmless on every run after the first.
                Directory.CreateDirectory(userDataPath);

                // WebView2 Ortamı (Environment) oluşturuluyor
                var env = await CoreWebView2Environment.CreateAsync(null, userDataPath);
                // CoreWebView2 stays null until this await completes, so the Settings access and
                // Navigate below depend on this call finishing first.
                await MapWebView.EnsureCoreWebView2Async(env);

                // WebView2 Ayarları ve Güvenlik
                MapWebView.CoreWebView2.Settings.IsStatusBarEnabled = false;
                MapWebView.CoreWebView2.Settings.AreDevToolsEnabled = true;

                // geo_map.html dosyasını yükle (Dual-path kontrolü: dağıtım kökü veya proje kökü)
                string htmlPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", "Map", "geo_map.html");
                // The fallback looks three directories above the output folder, which resolves to
                // the project root under a bin\Configuration\TargetFramework layout when the
                // program is run from the project.
                if (!File.Exists(htmlPath))
                {
                    string devHtmlPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "Resources", "Map", "geo_map.html");
                    if (File.Exists(devHtmlPath))
                    {
                        htmlPath = Path.GetFullPath(devHtmlPath);
                    }
                }

                // When neither location exists, htmlPath still holds the first path, and that is
                // the path written to the warning.
                if (File.Exists(htmlPath))
                {
                    MapWebView.CoreWebView2.Navigate(new Uri(htmlPath).AbsoluteUri);
                }
                else
                {
                    Log.Warning("geo_map.html dosyası bulunamadı: {Path}", htmlPath);
                    MessageBox.Show("Harita şablon dosyası bulunamadı. Lütfen kurulum dosyalarını kontrol ediniz.", "Hata", MessageBoxButton.OK, MessageBoxImage.Warning);
                }

                // JS'ten (Leaflet) gelen senkronizasyon mesajlarını dinle
                MapWebView.CoreWebView2.WebMessageReceived += CoreWebView2_WebMessageReceived;
            }
            catch (Exception ex)
            {
                // Logged at error level only. After this, CoreWebView2 may be null and the
                // script-sending methods skip their work.
                Log.Error(ex, "WebView2 başlatılırken hata meydana geldi");
            }
        }

        /// <summary>
        /// JavaScript'ten (Leaflet) gelen olayları karşılar ve ViewModel komutlarına dönüştürür.
        /// </summary>
        private async void CoreWebView2_WebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            // Messages are dispatched on the string "type" property, and messages without one are
            // ignored. Parse errors, wrong value kinds (such as GetInt32 on a non-number) and
            // exceptions from the awaited handlers all land in the catch at the end and are logged
            // as warnings.
            try
            {
                // WebMessageAsJson returns the posted value as JSON text. If the page posts a
                // plain string, the root is not an object and TryGetProperty throws
                // InvalidOperationException, which the catch logs.
                string json = e.WebMessageAsJson;
                // Each JsonElement is read before the method returns, so disposing the document at
                // the end of the scope is safe.
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;

                if (root.TryGetProperty("type", out var typeProp))
                {
                    string? type = typeProp.GetString();

                    if (type == "mapReady")
                    {
                        // From this point, OnRequestRenderMapJson, OnRequestSyncMapLocationFilter
                        // and SetMapGuideSpotlight stop skipping or buffering and send script
                        // directly.
                        _isMapReady = true;
                        Log.Information("Leaflet harita bileşeni hazır.");

                        // Spotlight calls made while the guide was open but the page was not ready
                        // were skipped, so the mask is applied now that the page is ready.
                        if (GuideOverlay.IsVisible)
                        {
                            SetMapGuideMask(true);
                        }

                        // Bekleyen bir harita verisi varsa yükle
                        if (!string.IsNullOrEmpty(_pendingMapJson) && MapWebView.CoreWebView2 != null)
                        {
                            // The field is cleared before the await, so the same payload cannot be
                            // sent a second time. A render request arriving during the await goes
                            // straight to the page, because the map is now ready.
                            string pendingJson = _pendingMapJson;
                            _pendingMapJson = null;
                            // The JSON is inserted as the argument of renderMapData, where a JSON
                            // object or array is also a valid JavaScript expression.
                            await MapWebView.CoreWebView2.ExecuteScriptAsync($"renderMapData({pendingJson});");

                            // CoreWebView2 is checked again after the await. The panel toggle
                            // states are pushed only on this pending-data path, and
                            // bool.ToString().ToLower() yields the literals true or false.
                            if (MapWebView.CoreWebView2 != null && ViewModel != null)
                            {
                                await MapWebView.CoreWebView2.ExecuteScriptAsync(
                                    $"updateLeftPanelToggleState({ViewModel.IsLeftPanelOpen.ToString().ToLower()}); updateRightPanelToggleState({ViewModel.IsRightRoutePanelOpen.ToString().ToLower()});"
                                );
                            }
                        }
                    }
                    else if (type == "baseClicked" || type == "markerClicked")
                    {
                        // Harita baz veya işaretçisine tıklandı (Kart açıldı)
                        if (root.TryGetProperty("id", out var idProp))
                        {
                            // A non-integer id makes GetInt32 throw, and the message is then
                            // dropped with a logged warning.
                            int id = idProp.GetInt32();
                            // The ViewModel updates its selection from the clicked id. The grid
                            // then scrolls to whatever SelectedResult holds after that call.
                            ViewModel.OnBaseClickedFromMap(id);

                            // Alt tablodaki seçimi kaydırarak odağa getir
                            Dispatcher.Invoke(() =>
                            {
                                // When this code already runs on the dispatcher thread,
                                // Dispatcher.Invoke executes the delegate synchronously.
                                if (ViewModel.SelectedResult != null)
                                {
                                    TrajectoryDataGrid.ScrollIntoView(ViewModel.SelectedResult);
                                }
                            });
                        }
                    }
                    else if (type == "captureMapArea")
                    {
                        // fullMap is true only when the property exists and holds a JSON boolean.
                        // Each missing rectangle or viewport value becomes 0, which fails the size
                        // checks in CaptureAndSaveMapImageAsync and results in an uncropped
                        // capture.
                        bool fullMap = root.TryGetProperty("fullMap", out var fp) && fp.GetBoolean();
                        double x = root.TryGetProperty("x", out var xp) ? xp.GetDouble() : 0;
                        double y = root.TryGetProperty("y", out var yp) ? yp.GetDouble() : 0;
                        double width = root.TryGetProperty("width", out var wp) ? wp.GetDouble() : 0;
                        double height = root.TryGetProperty("height", out var hp) ? hp.GetDouble() : 0;
                        double viewportWidth = root.TryGetProperty("viewportWidth", out var vwp) ? vwp.GetDouble() : 0;
                        double viewportHeight = root.TryGetProperty("viewportHeight", out var vhp) ? vhp.GetDouble() : 0;
                        string? label = root.TryGetProperty("label", out var labelProp) ? labelProp.GetString() : null;
                        // The capture is awaited inside this handler, so any exception it lets
                        // escape is logged by this method's catch.
                        await CaptureAndSaveMapImageAsync(fullMap, x, y, width, height, viewportWidth, viewportHeight, label);
                    }
                    else if (type == "openVisualReportFile" && root.TryGetProperty("filePath", out var filePathProp))
                    {
                        string? filePath = filePathProp.GetString();
                        // Nothing happens for a blank path or for a file that no longer exists.
                        if (!string.IsNullOrWhiteSpace(filePath) && File.Exists(filePath))
                        {
                            // The explorer.exe /select switch opens the containing folder with the
                            // file highlighted. The path is quoted so that spaces do not split the
                            // argument.
                            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                            {
                                FileName = "explorer.exe",
                                Arguments = $"/select,\"{filePath}\"",
                                UseShellExecute = true
                            });
                        }
                    }
                    else if (type == "openVisualReportFolder")
                    {
                        // The folder path comes from the ViewModel. Starting it with
                        // UseShellExecute opens the folder in the shell's default handler, and
                        // only when the folder exists.
                        string reportDirectory = await ViewModel.GetVisualReportDirectoryAsync();
                        if (Directory.Exists(reportDirectory))
                        {
                            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                            {
                                FileName = reportDirectory,
                                UseShellExecute = true
                            });
                        }
                    }
                    else if (type == "locationFilterChanged")
                    {
                        // Each missing property is passed on as null.
                        string? city = root.TryGetProperty("city", out var cp) ? cp.GetString() : null;
                        string? district = root.TryGetProperty("district", out var dp) ? dp.GetString() : null;
                        string? mahalle = root.TryGetProperty("mahalle", out var mp) ? mp.GetString() : null;

                        // UI simetrisini korumak üzere yeni ViewModel filtresini uygula
                        Dispatcher.Invoke(() =>
                        {
                            // The page's filter change is handed to the ViewModel so the location
                            // drop-downs can follow the map.
                            ViewModel.OnLocationFilterChangedFromMap(city, district, mahalle);
                        });
                    }
                    else if (type == "toggleLeftPanel")
                    {
                        Dispatcher.Invoke(() =>
                        {
                            // The ViewModel toggles IsLeftPanelOpen. The resulting PropertyChanged
                            // then runs UpdateLeftPanelVisibility, which also updates the page's
                            // toggle button.
                            ViewModel.ToggleLeftPanelCommand.Execute(null);
                        });
                    }
                    else if (type == "toggleRightPanel")
                    {
                        Dispatcher.Invoke(() =>
                        {
                            // This follows the same route as the left panel: PropertyChanged leads
                            // to UpdateRightRoutePanelVisibility.
                            ViewModel.ToggleRightRoutePanelCommand.Execute(null);
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                // Malformed messages are logged only as warnings, and nothing is shown to the
                // user.
                Log.Warning(ex, "WebMessageReceived ayrıştırma hatası");
            }
        }

        /// <summary>
        /// Takes a PNG snapshot of the whole WebView and, unless fullMap is set, crops it to a
        /// rectangle given in page (CSS) pixels. It writes the result to a path chosen by the
        /// ViewModel, then reports success or failure back to the page through onCaptureSaved or
        /// onCaptureFailed.
        /// </summary>
        private async Task CaptureAndSaveMapImageAsync(
            bool fullMap,
            double x,
            double y,
            double width,
            double height,
            double viewportWidth,
            double viewportHeight,
            string? label)
        {
            try
            {
                // Without a browser there is nothing to capture, and the page cannot be notified
                // either, so the method returns silently.
                if (MapWebView.CoreWebView2 == null)
                {
                    return;
                }

                await Task.Delay(75);

                using var ms = new MemoryStream();
                // CapturePreviewAsync writes a PNG of the currently visible WebView content into
                // the stream.
                await MapWebView.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, ms);
                // The stream must be rewound because writing left its position at the end, and the
                // decoder reads from the current position.
                ms.Position = 0;

                // BitmapCacheOption.OnLoad decodes the whole image now, so the frame stays usable
                // after the memory stream is disposed at the end of the method.
                var decoder = BitmapDecoder.Create(ms, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                BitmapSource bitmap = decoder.Frames[0];

                // Cropping happens only for a region larger than 12 by 12 page pixels with known
                // viewport dimensions. Every other case saves the full capture.
                if (!fullMap && width > 12 && height > 12 && viewportWidth > 0 && viewportHeight > 0)
                {
                    // The scale factors map page pixels to bitmap pixels. For example, a viewport
                    // 1000 wide captured as a bitmap 1500 pixels wide, as at 150% display scaling,
                    // gives scaleX = 1.5.
                    double scaleX = bitmap.PixelWidth / viewportWidth;
                    double scaleY = bitmap.PixelHeight / viewportHeight;

                    // Continuing the example, x = 200 becomes cropX = 300. The clamp keeps the
                    // origin between 0 and the last pixel column or row.
                    int cropX = Math.Clamp((int)Math.Round(x * scaleX), 0, Math.Max(0, bitmap.PixelWidth - 1));
                    int cropY = Math.Clamp((int)Math.Round(y * scaleY), 0, Math.Max(0, bitmap.PixelHeight - 1));
                    // Continuing the example, width 400 becomes 600. The upper bound of 1500 − 300
                    // = 1200 keeps the rectangle inside the bitmap, and the lower bound of 1 keeps
                    // it non-empty.
                    int cropWidth = Math.Clamp((int)Math.Round(width * scaleX), 1, bitmap.PixelWidth - cropX);
                    int cropHeight = Math.Clamp((int)Math.Round(height * scaleY), 1, bitmap.PixelHeight - cropY);

                    // CroppedBitmap takes the pixel rectangle clamped above, so it always lies
                    // inside the source image.
                    bitmap = new CroppedBitmap(bitmap, new Int32Rect(cropX, cropY, cropWidth, cropHeight));
                }

                // The ViewModel builds the target path from the label. FileMode.Create replaces
                // any file already at that path.
                string targetPath = await ViewModel.BuildVisualReportFilePathAsync(label);
                await using (var fileStream = new FileStream(targetPath, FileMode.Create, FileAccess.Write))
                {
                    var encoder = new PngBitmapEncoder();
                    encoder.Frames.Add(BitmapFrame.Create(bitmap));
                    // The bitmap is encoded as a single-frame PNG.
                    encoder.Save(fileStream);
                }

                string fileName = Path.GetFileName(targetPath);
                // GetDirectoryName returns null for a root path, and that case becomes an empty
                // directory string.
                string reportDirectory = Path.GetDirectoryName(targetPath) ?? string.Empty;
                // The status line joins the folder and the file name with a backslash.
                ViewModel.MapStatusMessage = $"📸 Görsel Rapor kaydedildi: {reportDirectory}\\{fileName}";

                string safeFilePath = JsonSerializer.Serialize(targetPath);
                string safeFileName = JsonSerializer.Serialize(fileName);
                string safeDirectory = JsonSerializer.Serialize(reportDirectory);
                await MapWebView.CoreWebView2.ExecuteScriptAsync($"onCaptureSaved({safeFilePath}, {safeFileName}, {safeDirectory});");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Harita görsel raporu kaydedilirken hata oluştu");
                // An exception thrown by this script call leaves the method. Because the caller
                // awaits this task inside its own try, that exception is logged there.
                if (MapWebView.CoreWebView2 != null)
                {
                    string safeMessage = JsonSerializer.Serialize(ex.Message);
                    await MapWebView.CoreWebView2.ExecuteScriptAsync($"onCaptureFailed({safeMessage});");
                }
            }
        }

        // --- 3. ViewModel Olaylarını Dinleme (C# -> ViewModel -> Leaflet) ---

        private void SubscribeViewModelEvents()
        {
            // Returns early when the handlers are already attached, so the ViewModel never calls
            // any handler twice.
            if (_eventsSubscribed) return;
            _eventsSubscribed = true;

            // Renk paleti/polilayn hazırlanmış -> JS'e gönder
            ViewModel.RequestRenderMapJson += OnRequestRenderMapJson;

            // Listede satıra tıklandı -> Haritada o pini vurgula
            ViewModel.RequestFocusPoint += OnRequestFocusPoint;

            // Rota adımına odaklan
            ViewModel.RequestFocusRouteStep += OnRequestFocusRouteStep;

            // Harita temizleme isteği
            ViewModel.RequestClearMap += OnRequestClearMap;

            // İl/İlçe/Mahalle ComboBox'larından harita ile çift yönlü senkronizasyon
            ViewModel.RequestSyncMapLocationFilter += OnRequestSyncMapLocationFilter;

            // Özellik Değişimlerini Dinle (Panel toggle senkronizasyonu için)
            ViewModel.PropertyChanged += ViewModel_PropertyChanged;
        }

        private void UnsubscribeViewModelEvents()
        {
            // Returns early when nothing is attached, which matters because Closing can run more
            // than once if an earlier close was cancelled.
            if (!_eventsSubscribed) return;
            _eventsSubscribed = false;

            ViewModel.RequestRenderMapJson -= OnRequestRenderMapJson;
            ViewModel.RequestFocusPoint -= OnRequestFocusPoint;
            ViewModel.RequestFocusRouteStep -= OnRequestFocusRouteStep;
            ViewModel.RequestClearMap -= OnRequestClearMap;
            ViewModel.RequestSyncMapLocationFilter -= OnRequestSyncMapLocationFilter;
            ViewModel.PropertyChanged -= ViewModel_PropertyChanged;
        }

        /// <summary>
        /// Dispatcher.Invoke moves the work onto the UI thread when PropertyChanged is raised
        /// elsewhere, and runs it inline when already on that thread. IsRouteMode and
        /// HasRouteAnalysis also trigger a refresh, though the visibility check reads only
        /// IsRightRoutePanelOpen.
        /// </summary>
        private void ViewModel_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(GeoMapViewModel.IsLeftPanelOpen))
            {
                Dispatcher.Invoke(() => UpdateLeftPanelVisibility());
            }
            else if (e.PropertyName == nameof(GeoMapViewModel.IsRightRoutePanelOpen) ||
                     e.PropertyName == nameof(GeoMapViewModel.IsRouteMode) ||
                     e.PropertyName == nameof(GeoMapViewModel.HasRouteAnalysis))
            {
                Dispatcher.Invoke(() => UpdateRightRoutePanelVisibility());
            }
        }

        private void UpdateRightRoutePanelVisibility()
        {
            // A null ViewModel counts as closed.
            bool shouldShow = ViewModel != null && ViewModel.IsRightRoutePanelOpen;

            if (shouldShow)
            {
                // Grid genişliğini uzat ve paneli göster
                RightPanelColumn.Width = _savedRightColWidth.Value > 150 ? _savedRightColWidth : new GridLength(450);
                // MinWidth stops the splitter from dragging the open panel below 340 pixels.
                RightPanelColumn.MinWidth = 340;
                RightSplitterColumn.Width = new GridLength(6);

                RightPanelBorder.Visibility = Visibility.Visible;
                RightSplitterControl.Visibility = Visibility.Visible;
            }
            else
            {
                // Sağ Sütunun son aktif genişliğini kaydet
                if (RightPanelColumn.Width.Value > 150)
                {
                    // Only widths above 150 are remembered, so a nearly closed column never
                    // becomes the width to restore.
                    _savedRightColWidth = RightPanelColumn.Width;
                }

                // Grid genişliğini daralt ve sıfırla!
                RightPanelColumn.Width = new GridLength(0);
                // MinWidth must be reset to 0, or the layout would hold the column at its minimum
                // instead of hiding it.
                RightPanelColumn.MinWidth = 0;
                RightSplitterColumn.Width = new GridLength(0);

                RightPanelBorder.Visibility = Visibility.Collapsed;
                RightSplitterControl.Visibility = Visibility.Collapsed;
            }

            if (MapWebView?.CoreWebView2 != null)
            {
                // The script task is not awaited, so a failure here is not observed by this
                // method.
                MapWebView.CoreWebView2.ExecuteScriptAsync(
                    $"updateRightPanelToggleState({shouldShow.ToString().ToLower()});"
                );
            }
        }

        /// <summary>
        /// Coordinates are formatted with InvariantCulture so the decimal separator is a dot. Under
        /// a Turkish culture, 41.01 would be written as 41,01, and JavaScript would read that as
        /// two separate arguments.
        /// </summary>
        private async void OnRequestFocusRouteStep(double lat, double lng, int stepNumber)
        {
            try
            {
                if (MapWebView.CoreWebView2 != null)
                {
                    string la = lat.ToString(CultureInfo.InvariantCulture);
                    string ln = lng.ToString(CultureInfo.InvariantCulture);
                    await MapWebView.CoreWebView2.ExecuteScriptAsync($"focusRouteCoordinates({la}, {ln}, {stepNumber});");
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Harita rota adımına odaklanırken hata oluştu.");
            }
        }

        private void UpdateLeftPanelVisibility()
        {
            // This mirrors the right panel logic, with a default width of 500, a minimum of 380,
            // and only the splitter column width toggled.
            if (ViewModel.IsLeftPanelOpen)
            {
                // Panel açılmış: Mevcut GridSplitter ile belirlenmiş orijinal kullanıcı genişliğine veya varsayılan 500 px
                LeftPanelColumn.Width = _savedLeftColWidth.Value > 150
                    ? _savedLeftColWidth
                    : new GridLength(500);
                LeftPanelColumn.MinWidth = 380;
                SplitterColumn.Width = new GridLength(6);

                LeftPanelBorder.Visibility = Visibility.Visible;
            }
            else
            {
                // Panel kapatılmış: Harita tam alana yayılsın ve bounds sıfırlansın!
                // Önce mevcut geçerli genişliği kaydet (kullanıcı özel bir genişlik ayarlamışsa)
                if (LeftPanelColumn.Width.Value > 150)
                {
                    // Stores a width the user set with the splitter, so reopening the panel
                    // restores it.
                    _savedLeftColWidth = LeftPanelColumn.Width;
                }

                LeftPanelColumn.Width = new GridLength(0);
                LeftPanelColumn.MinWidth = 0;
                // Collapsing the splitter column as well lets the map take the whole row.
                SplitterColumn.Width = new GridLength(0);

                LeftPanelBorder.Visibility = Visibility.Collapsed;
            }

            // Harita üzerindeki panel butonunu JS tarafta güncelle
            if (MapWebView?.CoreWebView2 != null && ViewModel != null)
            {
                // Sent without awaiting, like the right panel update.
                MapWebView.CoreWebView2.ExecuteScriptAsync(
                    $"updateLeftPanelToggleState({ViewModel.IsLeftPanelOpen.ToString().ToLower()});"
                );
            }
        }

        /// <summary>
        /// Sends render data at once when the page is ready. Otherwise it stores the data for the
        /// mapReady branch of CoreWebView2_WebMessageReceived to send.
        /// </summary>
        private async void OnRequestRenderMapJson(string json)
        {
            try
            {
                if (MapWebView.CoreWebView2 != null && _isMapReady)
                {
                    // Clearing the buffer means an older payload cannot be sent later over this
                    // newer one.
                    _pendingMapJson = null;
                    await MapWebView.CoreWebView2.ExecuteScriptAsync($"renderMapData({json});");
                }
                else
                {
                    // Harita tam hazır değilse bekletip mapReady'de basalım
                    _pendingMapJson = json;
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Harita verisi Leaflet'e aktarılırken hata oluştu");
            }
        }

        /// <summary>
        /// Also called directly by the grid's double-click handler, without going through the
        /// ViewModel.
        /// </summary>
        private async void OnRequestFocusPoint(int pointId)
        {
            try
            {
                if (MapWebView.CoreWebView2 != null)
                {
                    await MapWebView.CoreWebView2.ExecuteScriptAsync($"focusPoint({pointId});");
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Noktaya odaklanırken hata oluştu: {Id}", pointId);
            }
        }

        private async void OnRequestClearMap()
        {
            try
            {
                if (MapWebView.CoreWebView2 != null)
                {
                    // Unlike rendering, clearing does not wait for _isMapReady. It only needs
                    // CoreWebView2 to exist.
                    await MapWebView.CoreWebView2.ExecuteScriptAsync("clearMapData();");
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Harita temizlenirken hata oluştu");
            }
        }

        /// <summary>
        /// Null parts become "ALL" before they are serialized into quoted JavaScript string
        /// literals. Requests made before mapReady are dropped rather than buffered.
        /// </summary>
        private async void OnRequestSyncMapLocationFilter(string? city, string? district, string? mahalle)
        {
            try
            {
                if (MapWebView.CoreWebView2 != null && _isMapReady)
                {
                    string? safeCity = System.Text.Json.JsonSerializer.Serialize(city ?? "ALL");
                    string? safeDist = System.Text.Json.JsonSerializer.Serialize(district ?? "ALL");
                    string? safeMahalle = System.Text.Json.JsonSerializer.Serialize(mahalle ?? "ALL");

                    await MapWebView.CoreWebView2.ExecuteScriptAsync(
                        $"setLocationFilterFromHost({safeCity}, {safeDist}, {safeMahalle});");
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Harita bölge filtresi senkronize edilirken hata oluştu");
            }
        }

        // --- 4. UI Öğelerinden Tetiklenen Metotlar ---

        // Sürükle-Bırak (Drag & Drop) Mantığı
        private void TrajectoryDataGrid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // GetPosition(null) returns coordinates relative to the window root. MouseMove uses
            // the same reference point so that the two positions can be compared.
            _dragStartPoint = e.GetPosition(null);
        }

        private void TrajectoryDataGrid_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                Point position = e.GetPosition(null);
                Vector diff = _dragStartPoint - position;

                // A drag starts only once the pointer has moved past the system's minimum drag
                // distance on either axis while the left button is held.
                if (Math.Abs(diff.X) > SystemParameters.MinimumHorizontalDragDistance ||
                    Math.Abs(diff.Y) > SystemParameters.MinimumVerticalDragDistance)
                {
                    // Rows that are not GeoBaseStationItem are filtered out of the
                    // multi-selection.
                    var selectedItems = TrajectoryDataGrid.SelectedItems
                        .OfType<GeoBaseStationItem>()
                        .ToList();

                    // Falls back to the single SelectedItem when SelectedItems yields no matching
                    // rows.
                    if (selectedItems.Count == 0 && TrajectoryDataGrid.SelectedItem is GeoBaseStationItem singleItem)
                    {
                        selectedItems.Add(singleItem);
                    }

                    if (selectedItems.Count > 0)
                    {
                        // The data is stored under the type List<GeoBaseStationItem>, and the
                        // map's drop handlers look it up by exactly that type. DoDragDrop blocks
                        // until the drag ends.
                        DragDrop.DoDragDrop(TrajectoryDataGrid, selectedItems, DragDropEffects.Copy);
                    }
                }
            }
        }

        private void MapContainer_DragEnter(object sender, DragEventArgs e)
        {
            // Data of any other type is refused with DragDropEffects.None, and the overlay stays
            // hidden.
            if (e.Data.GetDataPresent(typeof(List<GeoBaseStationItem>)))
            {
                e.Effects = DragDropEffects.Copy;
                DropVisualOverlay.Visibility = Visibility.Visible;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
            e.Handled = true;
        }

        private void MapContainer_DragOver(object sender, DragEventArgs e)
        {
            // The check repeats on every move, so the Copy effect and the overlay stay set for the
            // whole drag over the map.
            if (e.Data.GetDataPresent(typeof(List<GeoBaseStationItem>)))
            {
                e.Effects = DragDropEffects.Copy;
                DropVisualOverlay.Visibility = Visibility.Visible;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
            e.Handled = true;
        }

        private void MapContainer_DragLeave(object sender, DragEventArgs e)
        {
            // The overlay is hidden whenever the pointer leaves the map, whatever data was being
            // dragged.
            DropVisualOverlay.Visibility = Visibility.Collapsed;
            e.Handled = true;
        }

        private void MapContainer_Drop(object sender, DragEventArgs e)
        {
            // The overlay is hidden before the data is inspected, so it disappears even when the
            // drop is ignored.
            DropVisualOverlay.Visibility = Visibility.Collapsed;

            // A missing, mistyped or empty payload adds nothing to the map.
            if (e.Data.GetData(typeof(List<GeoBaseStationItem>)) is List<GeoBaseStationItem> droppedItems && droppedItems.Count > 0)
            {
                ViewModel.AddDroppedBasesToMap(droppedItems);
            }

            e.Handled = true;
        }

        private void TrajectoryDataGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Rows without coordinates are ignored, because there is no pin on the map to focus.
            if (TrajectoryDataGrid.SelectedItem is GeoBaseStationItem item && item.HasCoordinates)
            {
                OnRequestFocusPoint(item.Id);
            }
        }

        private void SelectAllRows_Click(object sender, RoutedEventArgs e)
        {
            if (sender is CheckBox cb)
            {
                // An indeterminate (null) check state counts as unchecked.
                bool isChecked = cb.IsChecked ?? false;
                foreach (var item in ViewModel.Results)
                {
                    // Applies the state to every row in Results, not only to the rows currently
                    // visible.
                    item.IsSelectedForMap = isChecked;
                }
            }
        }

        // --- 5. Etkileşimli Rehber (Guide) Mantığı ---

        private void HowToUse_Click(object sender, RoutedEventArgs e)
        {
            // A new step list is built each time the guide starts.
            GuideOverlay.StartGuide(GetGeoMapGuideSteps());
        }

        /// <summary>
        /// Builds the fifteen guide steps. Each TargetElementName matches a case in the switch in
        /// GuideOverlay_StepChanged, and each MapSpotlightSection is passed to the page's
        /// setGuideSpotlight. Steps 9 to 14 also set PreferredPlacement.
        /// </summary>
        private static List<GartaTro.UI.Models.GuideStep> GetGeoMapGuideSteps()
        {
            return new List<GartaTro.UI.Models.GuideStep>
            {
                new GartaTro.UI.Models.GuideStep
                {
                    // StepNumber runs from 1 to 15 in list order. Every step sets
                    // MapSpotlightSection, so the fallback in GuideOverlay_StepChanged does not
                    // apply to these steps.
                    StepNumber = 1,
                    Title = "1. Abone Arama & Hızlı Toplu Seçim",
                    Description = "Projedeki aboneler arasında isim, telefon numarası veya kimlik/doğum yeri bilgisine göre anlık filtreleme yapabilirsiniz. '✓ Tümünü Seç' veya '✕ Seçimi Kaldır' butonlarıyla şüphelileri tek tıkla analize dahil edebilir veya çıkarabilirsiniz.",
                    ForensicTip = "Çok sanıklı örgüt veya çete dosyalarında yalnızca belirli bir eylem grubundaki şüphelileri hızla süzüp seçmek için arama kutusunu kullanabilirsiniz.",
                    TargetElementName = "SubscribersHeaderPanel",
                    MapSpotlightSection = "mask-all"
                },
                new GartaTro.UI.Models.GuideStep
                {
                    StepNumber = 2,
                    Title = "2. Hedef Aboneler & Otomatik Adli Renk Kodları",
                    Description = "Haritada baz ve güzergah hareketleri incelenecek şahısları işaretleyin. Sistem her aboneye harita üzerinde birbirine karışmayan özel bir renk rozeti (mavi, kırmızı, yeşil, mor, turuncu vb.) otomatik tanımlar.",
                    ForensicTip = "Haritadaki tekil baz işaretçileri, ortak bazlardaki çok renkli pasta dilimleri, rota çizgileri ve bilgi kartı içindeki sinyal satırları bu renk standardıyla birebir eşleşir.",
                    TargetElementName = "SubscribersListBox",
                    MapSpotlightSection = "mask-all"
                },
                new GartaTro.UI.Models.GuideStep
                {
                    StepNumber = 3,
                    Title = "3. Analiz Modu: 🤝 Ortak Baz (Birliktelik) vs 🧭 Kişi Rota & Güzergah",
                    Description = "• '🤝 Ortak Baz & Birliktelik': Seçilen şüphelilerin aynı bazda (0 m) veya komşu yakın bazlarda belirlenen zaman farkı içinde kesiştiği buluşma noktalarını yakalar.\n• '🧭 Kişi Rota & Güzergah': Ortak baz şartını kaldırarak seçilen şahısların tüm baz sinyallerini kronolojik durak numaralarıyla (1. Durak ➔ 2. Durak) ve yön oklarıyla haritaya çizer.",
                    ForensicTip = "Örgütsel buluşma ve eylem birlikteliği tespiti için 'Ortak Baz & Birliktelik' modunu; firar, intikal, kaçış güzergahı ve adım adım hareket takibi için 'Kişi Rota & Güzergah' modunu seçiniz.",
                    TargetElementName = "AnalysisModeSelectorBorder",
                    MapSpotlightSection = "mask-all"
                },
                new GartaTro.UI.Models.GuideStep
                {
                    StepNumber = 4,
                    Title = "4. Tarih Aralığı, Zaman & Mesafe Toleransları (CMK 135)",
                    Description = "• 📅 Başlangıç / Bitiş: İncelenecek olay tarih aralığını sınırlandırır.\n• ⏱️ Zaman Toleransı (15 dk - Tüm Gün): Şüphelilerin sinyalleri arasındaki maksimum zaman farkını belirler.\n• 📏 Mesafe Toleransı (0 m Aynı Baz - 2 km): Şüphelilerin farklı komşu bazlardan sinyal alsalar dahi kaç metre yarıçap içinde 'Yakın Baz Eşleşmesi' sayılacağını belirler.",
                    ForensicTip = "Şehir merkezlerinde iki şüpheli yan yana olsa bile baz yoğunluğu (hücre komşuluğu / handover) nedeniyle 200-400 metre mesafedeki iki komşu bazdan sinyal alabilir. 250m veya 500m mesafe toleransı bu fiziksel birlikteliği yakalar.",
                    TargetElementName = "ToleranceAndDatePanel",
                    MapSpotlightSection = "mask-all"
                },
                new GartaTro.UI.Models.GuideStep
                {
                    StepNumber = 5,
                    Title = "5. İletişim Türü, Yalnızca Ortak & Harici Numara Ekleme",
                    Description = "Sorgulamayı 'Tümü', 'Sadece GSM Çağrıları', 'Sadece Mobil İnternet (GPRS)' veya 'Sadece SMS' olarak daraltabilirsiniz. '⌨️ Harici Numara Ekle' kutusuna projede kendi HTS dosyası olmayan karşı numaraları yazarak hedef abonelerin o numaralarla temas ettiği bazları süzebilirsiniz.",
                    ForensicTip = "Arka planda otomatik veri transferi yapan GPRS/İnternet sinyallerini hariç tutup yalnızca aktif iradeyle yapılan sesli görüşme ve SMS bazlarını görmek için 'Sadece GSM Çağrıları' filtresi kritik önem taşır.",
                    TargetElementName = "CommTypeAndExternalPanel",
                    MapSpotlightSection = "mask-all"
                },
                new GartaTro.UI.Models.GuideStep
                {
                    StepNumber = 6,
                    Title = "6. Coğrafi Analiz Motorunu Başlatma",
                    Description = "'▶ Analizi Başlat' butonuna bastığınızda Haversine küresel mesafe ve zaman kesişim motoru tüm kayıtları tarar; hatalı/bozuk koordinatları ayıklar, eşleşmeleri gruplar ve sonuçları otomatik olarak haritaya ve '📍 Baz Noktaları' sekmesine aktarır.",
                    ForensicTip = "Analiz tamamlandığında hem tekil baz kesişimleri hem de yakın baz çiftleri (~mt mesafe ve dakika farkıyla) tek listede adli öncelik sırasıyla sunulur.",
                    TargetElementName = "AnalyzeButton",
                    MapSpotlightSection = "mask-all"
                },
                new GartaTro.UI.Models.GuideStep
                {
                    StepNumber = 7,
                    Title = "7. Tespit Edilen Bazlar, Sürükle-Bırak & Excel Raporu",
                    Description = "Sonuç tablosunda her eşleşmenin konumu, zaman aralığı, kesişen aboneleri ve mesafe/dakika farkı rozeti yer alır. Tablodan istediğiniz satırları fareyle tutup sağdaki haritaya SÜRÜKLEYİP BIRAKABİLİR, '🗺️ Haritaya Aktar' ile seçili olanları çizebilir veya '📥 Excel' ile iki sayfalı detaylı adli rapor alabilirsiniz.",
                    ForensicTip = "Tablodaki herhangi bir satıra tıkladığınızda harita otomatik olarak sadece o eşleşmenin bazlarına odaklanır ve diğer kalabalık bazları geçici olarak gizler.",
                    TargetElementName = "TrajectoryDataGrid",
                    MapSpotlightSection = "mask-all"
                },
                new GartaTro.UI.Models.GuideStep
                {
                    StepNumber = 8,
                    Title = "8. Sabit Eşleşme Sinyal & Mesafe Denetçisi",
                    Description = "Tablodan veya haritadan bir eşleşme seçtiğinizde; o bazlardaki tüm geçmiş kayıtlar değil, YALNIZCA o eşleşmeyi oluşturan birebir sinyaller (abone rengi, saat:dakika:saniye, baz adı ve işlem türü) bu alt panelde sabit olarak listelenir.",
                    ForensicTip = "Soruşturma savcısı veya mahkeme heyeti 'Bu iki kişi hangi saniyelerde ve kaç metre mesafede kesişti?' sorusunun cevabını doğrudan bu sabit denetçi kutusunda görür.",
                    TargetElementName = "BaseSignalInspectorBorder",
                    MapSpotlightSection = "mask-all"
                },
                new GartaTro.UI.Models.GuideStep
                {
                    StepNumber = 9,
                    Title = "9. Harita Üst Araç Çubuğu: Katmanlar, Rota Okları & Isı Haritası",
                    Description = "• 🗺️ Sokak / 🛰️ Uydu / 🏔️ Topografik: Harita altlığını tek tıkla değiştirir.\n• 🧭 Rota & Oklar: Kronolojik hareket çizgilerini ve seyahat yönü oklarını açar/kapatır.\n• 🔥 Isı Haritası: Sinyal yoğunluğunun en fazla kümelendiği bölgeleri termal renklerle (mavi ➔ kırmızı) gösterir.\n• 🎯 Odaklan: Ekrandaki tüm aktif bazları harita kadrajına sığdırır.",
                    ForensicTip = "Uydu görüntüsü (🛰️) katmanı, baz istasyonunun çevresindeki bina, kavşak, ormanlık alan veya sınır hattı gibi fiziki unsurların bilirkişi raporunda teşhis edilmesini sağlar.",
                    TargetElementName = "MapTopToolbarAnchor",
                    PreferredPlacement = "Bottom",
                    MapSpotlightSection = "toolbar"
                },
                new GartaTro.UI.Models.GuideStep
                {
                    StepNumber = 10,
                    Title = "10. ⭕ Kapsama Çemberleri & 🚨 Olay Yeri (Adli Geofence Sorgusu)",
                    Description = "• ⭕ Kapsama (Kapalı / 250m / 500m / 1km): Her baz istasyonunun etrafına gerçek coğrafi yarıçap çemberi çizer.\n• 🚨 Olay Yeri: Bu butona basıp haritada suç mahalline (ör. olay yeri binası veya kavşağı) tıkladığınızda, seçili yarıçap içine giren tüm bazları ve şüphelileri metre cinsinden uzaklıklarıyla anında raporlar!",
                    ForensicTip = "İki komşu bazın kapsama çemberlerinin kesiştiği (örtüştüğü) bölge, şüphelilerin fiziksel olarak bulunabileceği en olası ortak alanı (kesişim kümesini) gösterir.",
                    TargetElementName = "MapCoverageAndIncidentAnchor",
                    PreferredPlacement = "Bottom",
                    MapSpotlightSection = "coverage"
                },
                new GartaTro.UI.Models.GuideStep
                {
                    StepNumber = 11,
                    Title = "11. 🎨 Kişiler & Rota Filtresi (1/2): Tekil Kişi Rotası, Duraklar & Hız Anomalisi",
                    Description = "Haritanın sağ üstündeki '🎨 Kişiler & Rota Filtresi' panelinde her abonenin renk rozeti ve sinyal sayısı yer alır:\n• Listeden bir kişinin üzerine tıkladığınızda harita anında SADECE o kişinin kronolojik rotasını çizer.\n• Bazların üzerinde '🏁 1. Durak (Başlangıç)', '2. Durak' ve '🛑 Son Durak (Bitiş)' etiketleri ile yön okları belirir.\n• Alttaki '🧭 Rota Özeti' kutusunda toplam durak sayısı, katedilen mesafe (km), ilk/son saat ve '⚠️ Yüksek Hız / Baz Sıçraması Anomalisi (>180 km/s)' uyarıları gösterilir.\n• Üstteki 'Tümü' butonuna veya aynı kişiye tekrar tıklayarak tüm şüpheliler görünümüne dönebilirsiniz.",
                    ForensicTip = "İki ardışık sinyal arasında 5 km'den uzun mesafede >180 km/s ortalama hız tespit edilirse sistem güzergahı kırmızı kesikli çizgiyle işaretleyerek '⚠️ Baz Sıçraması / Klon İMEİ / Uzak Baz Çekimi' uyarısı üretir.",
                    TargetElementName = "MapLegendRouteFilterAnchor",
                    PreferredPlacement = "Left",
                    MapSpotlightSection = "legend-subscribers"
                },
                new GartaTro.UI.Models.GuideStep
                {
                    StepNumber = 12,
                    Title = "12. 🎨 Kişiler & Rota Filtresi (2/2): Gün Seçimi & Adli Yaşam Alanı (Gece/Gündüz) Filtresi",
                    Description = "'🎨 Kişiler & Rota Filtresi' panelinin üst kısmındaki iki özel filtre, kişi seçimiyle birlikte (kombinasyonlu) çalışır:\n• 📅 Tüm Tarihler: Çok günlü analizlerde sadece seçtiğiniz güne (ör. olay günü) ait hareket rotasını ve bazları haritada bırakır.\n• 🕒 Saat Dilimi (Adli Yaşam Alanı) Filtresi:\n   — 🌙 Gece / Konaklama (00:00 - 06:00): Şüphelinin gece uyuduğu/saklandığı ikamet bazlarını tespit eder.\n   — ☀️ Gündüz / Mesai (09:00 - 18:00): İş yeri, ticari faaliyet ve gündüz buluşma noktalarını süzer.\n   — 🌆 Akşam (18:00 - 23:59): Akşam saatlerindeki sosyal hareketliliği ayrıştırır.",
                    ForensicTip = "Firari veya gizlenen şüphelilerin gerçek ikamet/saklanma adresini bulmak için '🎨 Kişiler & Rota Filtresi'nden şüpheliyi seçip saat dilimini '🌙 Gece / Konaklama (00:00 - 06:00)' olarak filtrelemek en etkili adli tekniklerden biridir.",
                    TargetElementName = "MapLegendRouteFilterAnchor",
                    PreferredPlacement = "Left",
                    MapSpotlightSection = "legend-filters"
                },
                new GartaTro.UI.Models.GuideStep
                {
                    StepNumber = 13,
                    Title = "13. Yakın Baz Çizgisi (~mt) & Serbestçe Kaydırılabilir Bilgi Kartı",
                    Description = "• Yakın baz eşleşmelerinde iki baz arasında turuncu kesikli bağlantı çizgisi ve ortasında '📏 ~283 mt • 0 dk fark' etiketi yer alır.\n• Baz noktasına veya mesafe etiketine tıkladığınızda açılan Bilgi Kartını farenin sol tuşuyla tutarak haritanın istediğiniz boş köşesine SERBESTÇE SÜRÜKLEYEBİLİRSİNİZ.\n• Kart taşındığında baza kesikli bir kılavuz çizgiyle bağlı kalır; çift tıkladığınızda ilk konumuna geri döner.",
                    ForensicTip = "Ekran görüntüsü alarak bilirkişi raporuna eklerken bilgi kartının baz noktalarını veya sokak isimlerini kapatmaması için kartı yan tarafa sürükleyip kılavuz çizgisiyle birlikte kayıt altına alabilirsiniz.",
                    TargetElementName = "MapContainerBorder",
                    PreferredPlacement = "BottomLeft",
                    MapSpotlightSection = "canvas"
                },
                new GartaTro.UI.Models.GuideStep
                {
                    StepNumber = 14,
                    Title = "14. Kronolojik Zaman Tüneli Oynatıcısı (⏮ ▶ ⏭)",
                    Description = "Haritanın alt kısmında yer alan Zaman Tüneli Oynatıcısı ile şüphelilerin baz hareketlerini kronolojik sırayla adım adım oynatabilirsiniz:\n• '▶' butonuyla rotayı canlı simülasyon olarak başlatabilir, '1x / 2x / 4x' ile oynatma hızını değiştirebilirsiniz.\n• '⏮ / ⏭' butonları veya kaydırıcı çubuk (slider) ile istediğiniz adım ve saniyeye doğrudan gidebilirsiniz.",
                    ForensicTip = "Olay saatine yaklaşılırken şüphelilerin farklı noktalardan gelip olay mahallinde nasıl buluştuklarını ve olay sonrası hangi yönlere dağıldıklarını adım adım izlemek için zaman tünelini kullanın.",
                    TargetElementName = "MapTimelinePlayerAnchor",
                    PreferredPlacement = "Top",
                    MapSpotlightSection = "timeline"
                },
                new GartaTro.UI.Models.GuideStep
                {
                    StepNumber = 15,
                    Title = "15. Tam Ekran Harita & Sunum Görünümü (Paneli Gizle / Aç)",
                    Description = "Üst bardaki '◀ Paneli Gizle' butonu (veya sol panel başlığındaki ◀ ikonu) ile sol kontrol panelini tamamen kapatarak haritayı tam ekrana yayabilirsiniz. Sol üstte beliren '▶ Yan Paneli Aç' butonuyla istediğiniz an listeye geri dönebilirsiniz.",
                    ForensicTip = "Brifing, savcılık sunumu veya duruşma salonu ekran paylaşımlarında harita ve '🎨 Kişiler & Rota Filtresi'ni tam ekran kullanarak maksimum görsel netlik elde edebilirsiniz.",
                    TargetElementName = "LeftPanelToggleButton",
                    MapSpotlightSection = "mask-all"
                }
            };
        }

        /// <summary>
        /// Each step sets the map spotlight, opens the left panel, picks the tab, scrolls to the
        /// target and then positions the callout.
        /// </summary>
        private void GuideOverlay_StepChanged(object? sender, GartaTro.UI.Models.GuideStep step)
        {
            try
            {
                // When a step has no section, MapContainerBorder maps to "canvas" and any other
                // target maps to "mask-all".
                SetMapGuideSpotlight(step.MapSpotlightSection ?? (step.TargetElementName == "MapContainerBorder" ? "canvas" : "mask-all"));

                // Sol paneli adıma göre otomatik aç
                if (!ViewModel.IsLeftPanelOpen && step.TargetElementName != "LeftPanelToggleButton")
                {
                    // Setting the property raises PropertyChanged, which runs
                    // UpdateLeftPanelVisibility. This happens on every step except the one that
                    // points at the toggle button itself.
                    ViewModel.IsLeftPanelOpen = true;
                }

                // Sekme indeksini otomatik değiştir (0: Temel, 1: Analiz Sonuçları)
                if (step.TargetElementName == "TrajectoryDataGrid" ||
                    step.TargetElementName == "BaseSignalInspectorBorder" ||
                    step.TargetElementName == "ResultsToolbarBorder")
                {
                    // Tab 1 holds the results grid, the signal inspector and the results toolbar.
                    ViewModel.SelectedLeftTabIndex = 1;
                }
                else if (step.TargetElementName == "SubscribersHeaderPanel" ||
                         step.TargetElementName == "SubscribersListBox" ||
                         step.TargetElementName == "AnalysisModeSelectorBorder" ||
                         step.TargetElementName == "ToleranceAndDatePanel" ||
                         step.TargetElementName == "CommTypeAndExternalPanel" ||
                         step.TargetElementName == "ParametersCardBorder" ||
                         step.TargetElementName == "AnalyzeButton")
                {
                    // Tab 0 holds the subscriber and parameter controls. Map targets leave the
                    // selected tab unchanged.
                    ViewModel.SelectedLeftTabIndex = 0;
                }

                // Sayfa içerisinden elemanı bul
                FrameworkElement? target = step.TargetElementName switch
                {
                    "SubscribersHeaderPanel" => SubscribersHeaderPanel,
                    "SubscribersListBox" => SubscribersListBox,
                    "AnalysisModeSelectorBorder" => AnalysisModeSelectorBorder,
                    "ToleranceAndDatePanel" => ToleranceAndDatePanel,
                    "CommTypeAndExternalPanel" => CommTypeAndExternalPanel,
                    "ParametersCardBorder" => ParametersCardBorder,
                    "AnalyzeButton" => AnalyzeButton,
                    "ResultsToolbarBorder" => ResultsToolbarBorder,
                    "TrajectoryDataGrid" => TrajectoryDataGrid,
                    "BaseSignalInspectorBorder" => BaseSignalInspectorBorder,
                    "MapTopToolbarAnchor" => MapTopToolbarAnchor,
                    "MapCoverageAndIncidentAnchor" => MapCoverageAndIncidentAnchor,
                    "MapLegendRouteFilterAnchor" => MapLegendRouteFilterAnchor,
                    "MapTimelinePlayerAnchor" => MapTimelinePlayerAnchor,
                    "MapContainerBorder" => MapContainerBorder,
                    "LeftPanelToggleButton" => LeftPanelToggleButton,
                    _ => null
                };

                // BringIntoView asks the enclosing ScrollViewer to scroll the element into view. A
                // null target is skipped.
                target?.BringIntoView();

                // Loaded priority runs after the pending layout and render work, so the panel and
                // tab changes above have taken effect before the callout is measured. A null
                // target is passed on as it is.
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new Action(() =>
                {
                    GuideOverlay.PositionToElement(target);
                }));
            }
            catch (Exception ex)
            {
                // Errors are logged, and the guide remains open on the current step.
                Log.Error(ex, "GeoMapWindow GuideOverlay_StepChanged hatası");
            }
        }

        private void GuideOverlay_GuideClosed(object? sender, EventArgs e)
        {
            // "none" removes the spotlight mask from the page.
            SetMapGuideSpotlight("none");
        }

        private void SetMapGuideMask(bool isVisible)
        {
            // Maps the mask flag to a section: "mask-all" when shown and "none" when hidden.
            SetMapGuideSpotlight(isVisible ? "mask-all" : "none");
        }

        /// <summary>
        /// Does nothing before mapReady. The window.setGuideSpotlight &amp;&amp; guard makes the
        /// script a no-op if the page does not define that function.
        /// </summary>
        private async void SetMapGuideSpotlight(string section)
        {
            try
            {
                if (MapWebView != null && MapWebView.CoreWebView2 != null && _isMapReady)
                {
                    // Apostrophes are removed because the section is placed inside a single-quoted
                    // JavaScript string literal.
                    string safeSec = section.Replace("'", "");
                    await MapWebView.CoreWebView2.ExecuteScriptAsync(
                        $"window.setGuideSpotlight && window.setGuideSpotlight('{safeSec}');");
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Harita rehber spot vurgusu güncellenirken hata oluştu");
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Close raises Closing, which runs the guide and event cleanup.
            Close();
        }
    }
}
