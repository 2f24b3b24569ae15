/*
 * A step-by-step guide overlay that dims the host window, cuts a highlighted hole around one
 * target element per step and shows an explanation card in a Popup next to it. StartGuide loads
 * the steps, and NextStep, PreviousStep, GoToStep or a dot click change the current index; each
 * change goes through UpdateUI, which refreshes the card text, buttons and dots and raises
 * StepChanged. PositionToElement and FallbackCardPosition compute the card's visible top-left
 * corner, and SetCardPosition turns it into Popup offsets. Because the Popup lives in its own
 * window, the control follows the parent window's move, resize, minimize, deactivate and close
 * events to hide, reopen or re-place it.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using Serilog;
using GartaTro.UI.Models;

namespace GartaTro.UI.Controls
{
    public partial class InteractiveGuideOverlay : UserControl
    {
        // Popup'taki Border'ün Margin'i (kartın kenar boşluğu).
        // Popup penceresi karttan bu miktar daha büyük açılıyor.
        // Konumlandırma hesaplarken bu değeri çıkartarak kartın görünen kenarı hedefe hizalanıyor.
        private const double PopupMargin = 24.0;

        /// <summary>
        /// Holds the loaded steps; StartGuide clears and refills it, so only one guide runs at a
        /// time.
        /// </summary>
        private List<GuideStep> _steps = new List<GuideStep>();
        /// <summary>
        /// Index into _steps of the step shown; the navigation methods keep it within 0..Count-1
        /// once steps are loaded.
        /// </summary>
        private int _currentIndex = 0;
        /// <summary>
        /// Remembered so that a window restore or a resize can place the card again beside the same
        /// element; CloseGuide clears it.
        /// </summary>
        private FrameworkElement? _currentTargetElement;
        /// <summary>
        /// The window the handlers were attached to, kept so DetachParentWindowEvents removes them
        /// from that same instance.
        /// </summary>
        private Window? _parentWindow;
        /// <summary>
        /// Set only when a minimize actually closed an open popup, so a restore reopens it only in
        /// that case.
        /// </summary>
        private bool _wasPopupOpenBeforeMinimize;

        // Pencere focus kaybederken popup'ın eski yerinde kalmasını engelle
        private bool _wasPopupOpenBeforeDeactivated;

        /// <summary>
        /// Raised at the end of UpdateUI with the newly shown step, after the card text and buttons
        /// have been refreshed.
        /// </summary>
        public event EventHandler<GuideStep>? StepChanged;
        /// <summary>
        /// Raised on every CloseGuide call, including an empty StartGuide, the last NextStep and
        /// the parent window closing.
        /// </summary>
        public event EventHandler? GuideClosed;

        public InteractiveGuideOverlay()
        {
            InitializeComponent();
            // Loaded içinde PlacementTarget ata
            Loaded += InteractiveGuideOverlay_Loaded;
            // Unloaded detaches the window handlers, so a control that leaves the tree does not
            // keep reacting to that window.
            Unloaded += InteractiveGuideOverlay_Unloaded;
            IsVisibleChanged += InteractiveGuideOverlay_IsVisibleChanged;
        }

        private void InteractiveGuideOverlay_Loaded(object sender, RoutedEventArgs e)
        {
            // PlacementTarget'ı burada ata
            if (GuidePopup != null && GuidePopup.PlacementTarget == null)
            {
                // The existing target is kept if one is already set, so an explicit
                // PlacementTarget takes precedence over RootGrid.
                GuidePopup.PlacementTarget = RootGrid;
            }

            // Window.GetWindow needs the control to be in a window's tree, which is why this waits
            // for Loaded rather than running in the constructor.
            AttachParentWindowEvents();
        }

        private void InteractiveGuideOverlay_Unloaded(object sender, RoutedEventArgs e)
        {
            // The popup is closed as well, because otherwise its separate window could stay on
            // screen after the control is gone.
            DetachParentWindowEvents();
            if (GuidePopup != null)
                GuidePopup.IsOpen = false;
        }

        private void InteractiveGuideOverlay_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Overlay gizlenirse popup'ı da kapat; Popup ayrı pencerede render edildiğinden,
            // Visibility=Collapsed onu otomatik gizlemiyor.
            if (!IsVisible && GuidePopup != null && GuidePopup.IsOpen)
                GuidePopup.IsOpen = false;
        }

        /// <summary>
        /// Ana pencereyi dinle; konum, boyut veya pencere durumu değişince popup konumu yeniden hesaplansın.
        /// </summary>
        private void AttachParentWindowEvents()
        {
            // If the control is not hosted in a window, _parentWindow stays null and none of the
            // window-driven repositioning happens.
            _parentWindow = Window.GetWindow(this);
            if (_parentWindow != null)
            {
                _parentWindow.LocationChanged += ParentWindow_LocationOrSizeChanged;
                _parentWindow.SizeChanged += ParentWindow_LocationOrSizeChanged;
                _parentWindow.StateChanged += ParentWindow_StateChanged;
                _parentWindow.Deactivated += ParentWindow_Deactivated;
                _parentWindow.Activated += ParentWindow_Activated;
                _parentWindow.Closing += ParentWindow_Closing;
            }
        }

        private void DetachParentWindowEvents()
        {
            if (_parentWindow != null)
            {
                _parentWindow.LocationChanged -= ParentWindow_LocationOrSizeChanged;
                _parentWindow.SizeChanged -= ParentWindow_LocationOrSizeChanged;
                _parentWindow.StateChanged -= ParentWindow_StateChanged;
                _parentWindow.Deactivated -= ParentWindow_Deactivated;
                _parentWindow.Activated -= ParentWindow_Activated;
                _parentWindow.Closing -= ParentWindow_Closing;
                // Clearing the field makes a second detach a no-op and lets a later Loaded attach
                // to whatever window then hosts the control.
                _parentWindow = null;
            }
        }

        private void ParentWindow_LocationOrSizeChanged(object? sender, EventArgs e)
        {
            // Both moves and resizes only nudge the open popup; the card's offsets are not
            // recomputed here.
            RefreshPopupPosition();
        }

        private void ParentWindow_StateChanged(object? sender, EventArgs e)
        {
            // The check is on Visibility, not IsVisible, so a collapsed overlay does not bring the
            // popup back after a restore.
            if (_parentWindow == null || GuidePopup == null) return;

            if (_parentWindow.WindowState == WindowState.Minimized)
            {
                // On minimize, WPF/Windows z-order behavior can leave the owned popup visible above the taskbar.
                // Close it deliberately while minimized, then rebuild it on restore.
                if (GuidePopup.IsOpen)
                {
                    GuidePopup.IsOpen = false;
                    _wasPopupOpenBeforeMinimize = true;
                }
            }
            else
            {
                // On restore the popup is reopened before positioning, so SetCardPosition finds it
                // already open and only updates the offsets.
                if (_wasPopupOpenBeforeMinimize && Visibility == Visibility.Visible)
                {
                    _wasPopupOpenBeforeMinimize = false;
                    GuidePopup.IsOpen = true;

                    // The card goes back next to the remembered element, or to the bottom-centre
                    // fallback when the step had no target.
                    if (_currentTargetElement != null)
                        PositionToElement(_currentTargetElement);
                    else
                        FallbackCardPosition();
                }
            }
        }
        /// <summary>
        /// Pairs with ParentWindow_Activated: the popup is hidden while another window has focus
        /// and the flag records that it should come back.
        /// </summary>
        private void ParentWindow_Deactivated(object? sender, EventArgs e)
        {
            // Pencere kullanıcı başka pencereye geçince fallback/eski konuma flicker yapmasın.
            if (GuidePopup != null && GuidePopup.IsOpen)
            {
                GuidePopup.IsOpen = false;
                _wasPopupOpenBeforeDeactivated = true;
            }
        }

        private void ParentWindow_Activated(object? sender, EventArgs e)
        {
            // The flag is cleared before reopening, so repeated activations reopen the popup only
            // once per deactivation.
            if (_wasPopupOpenBeforeDeactivated && Visibility == Visibility.Visible && GuidePopup != null)
            {
                _wasPopupOpenBeforeDeactivated = false;
                GuidePopup.IsOpen = true;
                RefreshPopupPosition();
            }
        }

        private void ParentWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            // Closing the guide on window close also raises GuideClosed, so subscribers are told
            // even when the user closes the whole window.
            CloseGuide();
        }

        private void RefreshPopupPosition()
        {
            // A closed popup has nothing to refresh, so hidden or minimized states skip the
            // reflection call entirely.
            if (GuidePopup == null || !GuidePopup.IsOpen) return;

            // Popup'ı yeniden konumlandırmak için iç Reposition metodunu çağır;
            // taşıma sonrası eski koordinata takılmayı önler.
            try
            {
                // Looks up Popup's non-public instance method named Reposition. If the lookup
                // returns null, the null-conditional Invoke does nothing and the catch fallback is
                // not reached.
                var repositionMethod = typeof(System.Windows.Controls.Primitives.Popup).GetMethod("Reposition",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                repositionMethod?.Invoke(GuidePopup, null);
            }
            catch
            {
                // Sessiz fallback — Reposition çağrılamazsa HorizontalOffset trick
                var currentX = GuidePopup.HorizontalOffset;
                // Setting a slightly different offset and then the old one changes the property
                // twice, which makes the popup re-apply its position without moving it.
                GuidePopup.HorizontalOffset = currentX + 0.001;
                GuidePopup.HorizontalOffset = currentX;
            }
        }

        public void StartGuide(IEnumerable<GuideStep> steps)
        {
            try
            {
                // If steps is null, AddRange throws after the list has been cleared; the catch
                // below logs it and the overlay keeps its previous visibility.
                _steps.Clear();
                _steps.AddRange(steps);

                // An empty sequence ends the guide immediately, which raises GuideClosed without
                // ever showing the card.
                if (_steps.Count == 0)
                {
                    CloseGuide();
                    return;
                }

                // Visibility is set before the card is placed, because PositionToElement and
                // SetCardPosition only open the popup while IsVisible is true.
                _currentIndex = 0;
                Visibility = Visibility.Visible;
                // Sizes the dim mask now, since RootGrid_SizeChanged will not fire when the
                // overlay is already laid out at its final size.
                UpdateFullScreenRect();
                UpdateUI();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "InteractiveGuideOverlay StartGuide sırasında hata oluştu");
            }
        }

        public void NextStep()
        {
            // On the last step, or with an empty list where Count - 1 is -1, this branch fails and
            // the guide closes. For example, with 3 steps, index 2 closes the guide instead of
            // advancing.
            if (_currentIndex < _steps.Count - 1)
            {
                _currentIndex++;
                UpdateUI();
            }
            else
            {
                CloseGuide();
            }
        }

        public void PreviousStep()
        {
            if (_currentIndex > 0)
            {
                _currentIndex--;
                UpdateUI();
            }
        }

        public void GoToStep(int index)
        {
            // Out-of-range indices are ignored silently, so a dot from an earlier rebuild cannot
            // push the index past the list.
            if (index >= 0 && index < _steps.Count)
            {
                _currentIndex = index;
                UpdateUI();
            }
        }

        /// <summary>
        /// _steps and _currentIndex are left as they are, so PreviousStep or GoToStep after closing
        /// still update the hidden card.
        /// </summary>
        public void CloseGuide()
        {
            Visibility = Visibility.Collapsed;
            _currentTargetElement = null;
            HoleRect.Rect = Rect.Empty;
            HighlightBorder.Visibility = Visibility.Collapsed;

            if (GuidePopup != null)
                GuidePopup.IsOpen = false;

            // Raised after the popup is closed, so handlers see the overlay already hidden.
            GuideClosed?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Dışarıdan belirli bir UI elemanına direkt odaklanmak için (Otomatik Akış)
        /// </summary>
        public void PositionToElement(FrameworkElement targetElement)
        {
            // Stored before the deferred work runs, so a restore or resize that happens in the
            // meantime uses the newest target.
            _currentTargetElement = targetElement;

            // Yerleşimden ve ölçülerden (ActualWidth/Height) emin olmak için Loaded önceliğinde ertele
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
            {
                try
                {
                    // An invisible or zero-width target, or a hidden overlay, falls back to the
                    // centred card with no hole, because its bounds would be meaningless.
                    if (targetElement == null || !targetElement.IsVisible || targetElement.ActualWidth <= 0 || !IsVisible)
                    {
                        FallbackCardPosition();
                        return;
                    }

                    // 1. Hedef Elemanın Overlay içindeki tam piksel koordinatlarını hesapla
                    var elementInParent = targetElement.TransformToVisual(this).TransformBounds(new Rect(0, 0, targetElement.ActualWidth, targetElement.ActualHeight));

                    // Deliği elemanın biraz dışına taşırarak daha geniş bir alan göster
                    var highlightRect = new Rect(
                        elementInParent.X - 6,
                        elementInParent.Y - 6,
                        elementInParent.Width + 12,
                        elementInParent.Height + 12);

                    // The hole and the border share one rectangle: 6 px beyond each side of the
                    // element. An element at (100, 50) sized 80×30 gives (94, 44, 92, 42).
                    HoleRect.Rect = highlightRect;

                    // Vurgu çerçevesini güncelle
                    Canvas.SetLeft(HighlightBorder, highlightRect.X);
                    Canvas.SetTop(HighlightBorder, highlightRect.Y);
                    // Math.Max guards against a negative size, which WPF rejects for Width and
                    // Height.
                    HighlightBorder.Width = Math.Max(0, highlightRect.Width);
                    HighlightBorder.Height = Math.Max(0, highlightRect.Height);
                    HighlightBorder.Visibility = Visibility.Visible;

                    // 2. Kartı ölçüp hedef elemanın yanına / üzerine yerleştir
                    GuideCard.Measure(new Size(GuidePopup != null ? 430 + 2 * PopupMargin : 478, double.PositiveInfinity));
                    // The card is measured at a width of 478 whatever GuidePopup is, and its width
                    // is then taken as the fixed 430.
                    var guideCardWidth = 430.0; // Popup içindeki sabit kart genişliği (478 - 2 × PopupMargin)
                    // The 48 taken off equals 2 × PopupMargin. Results are floored at 200, and 240
                    // is used when the measured height is 50 or less, for example before the card
                    // has content.
                    var guideCardHeight = GuideCard.DesiredSize.Height > 50 ? Math.Max(200, GuideCard.DesiredSize.Height - 48) : 240;

                    // The overlay's own size stands for the screen here, with 1000×700 used until
                    // it has been laid out.
                    var screenWidth = ActualWidth > 0 ? ActualWidth : 1000;
                    var screenHeight = ActualHeight > 0 ? ActualHeight : 700;

                    double cardX;
                    double cardY;

                    // A missing step or a null PreferredPlacement falls through to the automatic
                    // order right, left, below, above, each chosen only if the card plus a 20 px
                    // gap fits. On a 1000 px wide overlay, a hole ending at x = 400 leaves 600 ≥
                    // 450, so the card goes right at x = 414.
                    var placement = (_currentIndex >= 0 && _currentIndex < _steps.Count) ? _steps[_currentIndex].PreferredPlacement : null;

                    // Konum stratejisi (öncelik sırasına göre):
                    // 1) PreferredPlacement belirtilmişse (Bottom, Top, Left, Right, BottomLeft) ona uy
                    // 2) Varsayılan: önce sağa, sonra sola, sonra aşağı, sonra yukarı
                    if (string.Equals(placement, "Bottom", StringComparison.OrdinalIgnoreCase))
                    {
                        // Hedefi ortala ve altına yapıştır
                        cardX = highlightRect.Left + (highlightRect.Width - guideCardWidth) / 2.0;
                        // Centring uses (hole width - card width) / 2, which is negative for a
                        // hole narrower than 430, so the card extends equally past both sides of
                        // the hole.
                        cardY = highlightRect.Bottom + 14.0;
                    }
                    else if (string.Equals(placement, "Top", StringComparison.OrdinalIgnoreCase))
                    {
                        cardX = highlightRect.Left + (highlightRect.Width - guideCardWidth) / 2.0;
                        cardY = highlightRect.Top - guideCardHeight - 14.0;
                    }
                    else if (string.Equals(placement, "Left", StringComparison.OrdinalIgnoreCase))
                    {
                        // Hedefin soluna yasla
                        cardX = highlightRect.Left - guideCardWidth - 14.0;
                        cardY = highlightRect.Top;
                    }
                    else if (string.Equals(placement, "Right", StringComparison.OrdinalIgnoreCase))
                    {
                        cardX = highlightRect.Right + 14.0;
                        cardY = highlightRect.Top;
                    }
                    else if (string.Equals(placement, "BottomLeft", StringComparison.OrdinalIgnoreCase))
                    {
                        // BottomLeft puts the card over the hole itself: inset PopupMargin from
                        // its left edge, with the card's bottom PopupMargin above the hole's
                        // bottom.
                        cardX = highlightRect.Left + PopupMargin;
                        cardY = highlightRect.Bottom - guideCardHeight - PopupMargin;
                    }
                    else if (screenWidth - highlightRect.Right >= guideCardWidth + 20)
                    {
                        // Elemanın sağına
                        cardX = highlightRect.Right + 14.0;
                        cardY = highlightRect.Top;
                    }
                    else if (highlightRect.Left >= guideCardWidth + 20)
                    {
                        // Elemanın soluna
                        cardX = highlightRect.Left - guideCardWidth - 14.0;
                        cardY = highlightRect.Top;
                    }
                    else if (screenHeight - highlightRect.Bottom >= guideCardHeight + 20)
                    {
                        // Elemanın altına
                        cardX = Math.Max(16.0, highlightRect.Left); // Sol kenar taşması düzeltme
                        // Below and above keep the card's left edge at least 16 px from the
                        // overlay edge instead of aligning it with a hole near x = 0.
                        cardY = highlightRect.Bottom + 14.0;
                    }
                    else if (highlightRect.Top >= guideCardHeight + 20)
                    {
                        // Elemanın üstüne
                        cardX = Math.Max(16.0, highlightRect.Left);
                        cardY = highlightRect.Top - guideCardHeight - 14.0;
                    }
                    else
                    {
                        // Yer yoksa kartı ekran içinde kalacak şekilde hedefin sağına sıkıştır
                        cardX = Math.Max(16.0, Math.Min(highlightRect.Right + 14.0, screenWidth - guideCardWidth - 16.0));
                        // When no side fits, the card is pushed inside a 16 px border while
                        // staying as close as possible to the right of the hole.
                        cardY = Math.Max(16.0, Math.Min(highlightRect.Top, screenHeight - guideCardHeight - 16.0));
                    }

                    // Ekran sınırlarına taşmayı engelle
                    cardX = Math.Max(12.0, Math.Min(cardX, screenWidth - guideCardWidth - 12.0));
                    // Every branch, including an explicit PreferredPlacement, is clamped to a 12
                    // px border. On a 1000×700 overlay with a 240 px card, x ends in 12..558 and y
                    // in 12..448. If the overlay is smaller than the card, the lower bound wins
                    // and the card sits at 12.
                    cardY = Math.Max(12.0, Math.Min(cardY, screenHeight - guideCardHeight - 12.0));

                    // Kartı hesaplanan konuma yerleştir
                    SetCardPosition(cardX, cardY);
                }
                catch (Exception ex)
                {
                    // Any failure during transform or measurement, for example a target not
                    // connected to this visual tree, ends in the fallback rather than leaving the
                    // card where it was.
                    Log.Warning(ex, "Rehber hedef elemana konumlandırılırken uyarı oluştu, fallback'e geçiliyor");
                    FallbackCardPosition();
                }
            });
        }

        private void FallbackCardPosition()
        {
            try
            {
                // The hole and border are removed, so the dim mask covers everything while the
                // card has no target to point at.
                HoleRect.Rect = Rect.Empty;
                HighlightBorder.Visibility = Visibility.Collapsed;

                GuideCard.Measure(new Size(GuidePopup != null ? 430 + 2 * PopupMargin : 478, double.PositiveInfinity));
                var guideCardWidth = 430.0; // Popup içindeki sabit kart genişliği (478 - 2 × PopupMargin)
                var guideCardHeight = GuideCard.DesiredSize.Height > 50 ? Math.Max(200, GuideCard.DesiredSize.Height - 48) : 240;

                var screenWidth = ActualWidth > 0 ? ActualWidth : 1000;
                var screenHeight = ActualHeight > 0 ? ActualHeight : 700;

                // Orta-aşağı güvenli alan
                var cardX = Math.Max(12.0, (screenWidth - guideCardWidth) / 2.0);
                // The card is centred horizontally with its bottom 24 px above the overlay's
                // bottom. At 1000×700 with a 240 px card, this gives (285, 436).
                var cardY = Math.Max(12.0, screenHeight - guideCardHeight - 24);

                SetCardPosition(cardX, cardY);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Rehber fallback konumlandırmasında hata oluştu");
            }
        }

        /// <summary>
        /// Kartın görünen konumunu (X,Y) ayarlar; overlay görünürse Popup'ı açar.
        /// </summary>
        private void SetCardPosition(double x, double y)
        {
            try
            {
                // A missing popup returns before any offsets are set, so callers need no null
                // checks of their own.
                if (GuidePopup == null) return;

                // XAML'da Popup'ın Border'ünde Margin="24" var (kart için dekoratif boşluk).
                // x, y = kartın görünen üst-sol köşesinin koordinatıdır.
                // Popup penceresinin kendisi ise kartın tam PopupMargin kadar soluna ve üstüne konmalıdır.
                GuidePopup.HorizontalOffset = x - PopupMargin;
                // Subtracting PopupMargin from both offsets lines up the visible card, not the
                // popup window. A card at x = 414 gets HorizontalOffset 390.
                GuidePopup.VerticalOffset = y - PopupMargin;

                // Overlay görünürse Popup'ı aç
                if (!GuidePopup.IsOpen && IsVisible)
                {
                    // IsVisible is checked so that positioning a hidden overlay, such as a
                    // deferred call arriving after CloseGuide, does not reopen the popup.
                    GuidePopup.IsOpen = true;
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Rehber kartı konumlandırılırken hata oluştu");
            }
        }

        private void UpdateFullScreenRect()
        {
            // ActualWidth / ActualHeight henüz 0 ise maske varsayılan 1920x1080 boyutunu kullanır
            var width = ActualWidth > 0 ? ActualWidth : 1920;
            var height = ActualHeight > 0 ? ActualHeight : 1080;
            // Only the full-size rectangle is set here; the hole rectangle is set separately by
            // PositionToElement and FallbackCardPosition.
            FullScreenRect.Rect = new Rect(0, 0, width, height);
        }

        private void RootGrid_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Pencere boyutu değişirse arka plan maskesini güncelle
            FullScreenRect.Rect = new Rect(0, 0, e.NewSize.Width, e.NewSize.Height);

            // Eğer ekranda aktif odaklı bir kart elemanı varsa onu tekrar doğru yere hizala
            // SizeChanged sonrasında layout henüz tamamlanmamış olabilir — Dispatcher ile ertele
            if (_currentTargetElement != null)
            {
                // This queues PositionToElement, which itself defers again at Loaded priority, so
                // the hole is measured after the new layout has settled.
                Dispatcher.BeginInvoke(() => PositionToElement(_currentTargetElement));
            }
            else if (GuidePopup != null && GuidePopup.IsOpen)
            {
                // Hedef yoksa fallback kart konumunu da güncelle
                Dispatcher.BeginInvoke(FallbackCardPosition);
            }
        }

        private void UpdateUI()
        {
            // With no steps or a stale index, nothing is updated and StepChanged is not raised.
            if (_steps.Count == 0 || _currentIndex < 0 || _currentIndex >= _steps.Count) return;

            var step = _steps[_currentIndex];

            // The badge shows the step's own StepNumber, not the list position, so it relies on
            // the step data to number steps from 1 in order.
            TxtStepBadge.Text = $"Adım {step.StepNumber} / {_steps.Count}";
            TxtTitle.Text = step.Title;
            TxtDescription.Text = step.Description;

            if (!string.IsNullOrWhiteSpace(step.ForensicTip))
            {
                TxtForensicTip.Text = step.ForensicTip;
                ForensicTipBorder.Visibility = Visibility.Visible;
            }
            else
            {
                ForensicTipBorder.Visibility = Visibility.Collapsed;
            }

            // Matches PreviousStep, which does nothing on the first step.
            BtnPrev.IsEnabled = _currentIndex > 0;

            // Son adımsa buton metnini güncelle
            if (_currentIndex == _steps.Count - 1)
            {
                // On the last step, NextStep closes the guide, so this button finishes the guide
                // instead of advancing.
                BtnNext.Content = "✓ Anladım, Tamamla";
                BtnNext.Background = new SolidColorBrush(Color.FromRgb(5, 150, 105)); // Yeşil
            }
            else
            {
                BtnNext.Content = "Sonraki ❯";
                BtnNext.Background = new SolidColorBrush(Color.FromRgb(2, 132, 199)); // Mavi
            }

            // The dots are rebuilt on every step change, so their colours always reflect the
            // current index.
            BuildDots();

            // Card positioning is not done here; a StepChanged handler is expected to call
            // PositionToElement for the new step's element.
            StepChanged?.Invoke(this, step);
        }

        private void BuildDots()
        {
            // Old dots and their MouseDown handlers are dropped together with the children, so
            // handlers do not pile up across rebuilds.
            DotsContainer.Children.Clear();

            for (int i = 0; i < _steps.Count; i++)
            {
                int stepIndex = i; // Closure için kopya

                var dot = new Border
                {
                    Height = 6,
                    CornerRadius = new CornerRadius(3),
                    Margin = new Thickness(2.5, 0, 2.5, 0),
                    Cursor = System.Windows.Input.Cursors.Hand
                };

                // The current dot is the widest at 18 px, and passed and upcoming steps differ
                // only by colour.
                if (i == _currentIndex)
                {
                    dot.Width = 18;
                    dot.Background = new SolidColorBrush(Color.FromRgb(2, 132, 199));
                }
                else if (i < _currentIndex)
                {
                    dot.Width = 6;
                    dot.Background = new SolidColorBrush(Color.FromRgb(56, 189, 248));
                }
                else
                {
                    dot.Width = 6;
                    dot.Background = new SolidColorBrush(Color.FromRgb(203, 213, 225));
                }

                // Clicking any dot jumps straight to that step through GoToStep's range check.
                dot.MouseDown += (s, e) => GoToStep(stepIndex);
                DotsContainer.Children.Add(dot);
            }
        }

        private void Prev_Click(object sender, RoutedEventArgs e)
        {
            // The Prev, Next and Close buttons only forward to the public methods, so clicks and
            // code-driven navigation behave the same.
            PreviousStep();
        }

        private void Next_Click(object sender, RoutedEventArgs e)
        {
            NextStep();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            CloseGuide();
        }
    }
}
