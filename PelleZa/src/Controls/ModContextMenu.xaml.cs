/*
 * Shows a menu of mod actions inside a popup that it creates on first use, placed relative to the
 * main window at the mouse position and kept inside the working area. Show stores the mod and view
 * model, switches between the single-selection and multi-selection button sets, measures the menu
 * to work out its offsets, then opens the popup and takes focus. Each click handler raises
 * ModActionRequested with one ModAction plus the stored mod and view model, then calls Hide, which
 * closes the popup and clears both fields. The menu performs no action itself, and Show must run
 * before any click can raise the event.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using PelleZa.Data.DTOs;
using PelleZa.ViewModels;
using PelleZa.Services.UI;
using Microsoft.Extensions.Logging;

namespace PelleZa.Controls
{
    public partial class ModContextMenu : UserControl
    {
        /// <summary>
        /// Set together with _viewModel in Show and cleared together with it in Hide; every action
        /// handler checks both before raising the event, so a click that arrives after Hide raises
        /// nothing.
        /// </summary>
        private ModDisplayDto? _selectedMod;
        private ModDisplayViewModel? _viewModel;
        /// <summary>
        /// Stays null when the application has no service provider or no logger registration, which
        /// is why every log call uses the null-conditional operator.
        /// </summary>
        private readonly ILogger<ModContextMenu>? _logger;
        /// <summary>
        /// Created on the first Show and reused afterwards, with this control as its Child, so
        /// later calls only move and reopen it.
        /// </summary>
        private Popup? _popup;

        /// <summary>
        /// Handlers receive the action, the mod and the view model and do the actual work; with no
        /// subscribers a click only logs and closes the menu.
        /// </summary>
        public event EventHandler<ModActionEventArgs>? ModActionRequested;

        public ModContextMenu()
        {
            InitializeComponent();
            try
            {
                // Any failure while resolving the logger is swallowed, leaving _logger null so the
                // control still builds without logging.
                var provider = (Application.Current as App)?.ServiceProvider;
                _logger = provider?.GetService(typeof(ILogger<ModContextMenu>)) as ILogger<ModContextMenu>;
            }
            catch { }
        }

        /// <summary>
        /// A null mod or view model logs a warning and returns without opening. isMultipleSelection
        /// only chooses which buttons are shown; bulk actions still carry just this one mod. Any
        /// exception in the body is swallowed, so a failure means the menu does not appear, with no
        /// error raised.
        /// </summary>
        public void Show(ModDisplayDto mod, ModDisplayViewModel viewModel, Point position, bool isMultipleSelection = false)
        {
            try
            {
                if (mod == null || viewModel == null)
                {
                    _logger?.LogWarning("[MOD_CONTEXT_MENU] Show called with null mod/viewModel. modNull={ModNull}, vmNull={VmNull}", mod == null, viewModel == null);
                    return;
                }

                _selectedMod = mod;
                _viewModel = viewModel;
                this.DataContext = viewModel;

                // Ensure popup exists and is configured to position relative to main window
                if (_popup == null)
                {
                    // RelativePoint makes HorizontalOffset and VerticalOffset count from the
                    // top-left of PlacementTarget. StaysOpen false closes the popup on a click
                    // outside it, and the Closed handler then collapses the control so its
                    // Visibility matches the popup state.
                    _popup = new Popup
                    {
                        Child = this,
                        Placement = PlacementMode.RelativePoint,
                        StaysOpen = false,
                        AllowsTransparency = true,
                        PopupAnimation = PopupAnimation.Fade
                    };
                    _popup.Closed += (_, __) => this.Visibility = Visibility.Collapsed;
                }

                // When there is no main window, the offset block below is skipped and the popup
                // keeps whatever offsets the previous Show set.
                var owner = System.Windows.Application.Current.MainWindow;
                _popup.PlacementTarget = owner;

                // Toggle items visibility based on selection type
                UpdateMenuVisibility(isMultipleSelection);

                // Made visible before Measure because a collapsed element measures to zero size,
                // which would make every clamp below use a width and height of 0.
                this.Visibility = Visibility.Visible;

                // Compute offsets relative to the owner using mouse position
                if (owner != null)
                {
                    // Measure menu size
                    this.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                    // Measuring with infinite space gives the menu's natural size, at least the
                    // 200 pixel MinWidth of its border.
                    var desired = this.DesiredSize;

                    // Mouse position relative to owner
                    var mouse = Mouse.GetPosition(owner);

                    // Use the owner's working area to clamp
                    Rect wa = System.Windows.SystemParameters.WorkArea;
                    // Falls back to SystemParameters.WorkArea when WindowPlacementService is not
                    // registered or throws.
                    try
                    {
                        var wins = (Application.Current as App)?.ServiceProvider?.GetService(typeof(WindowPlacementService)) as WindowPlacementService;
                        if (wins != null)
                        {
                            wa = wins.GetWorkingArea(owner);
                        }
                    }
                    catch { }

                    // Express the work area relative to the owner so it matches the mouse position
                    // and the popup offsets.
                    var origin = owner.PointToScreen(new Point(0, 0));
                    var source = PresentationSource.FromVisual(owner);
                    if (source?.CompositionTarget != null)
                    {
                        origin = source.CompositionTarget.TransformFromDevice.Transform(origin);
                    }
                    wa.Offset(-origin.X, -origin.Y);

                    // Worked example for the right clamp: with a work area ending at 1920, a menu
                    // 220 wide and the mouse at X 1800, 1800 + 220 = 2020 exceeds 1912, so x
                    // becomes 1920 - 220 - 8 = 1692.
                    double x = mouse.X;
                    double y = mouse.Y;

                    // Clamp right
                    if (x + desired.Width > wa.Right - 8) // 8px inner margin
                    {
                        x = wa.Right - desired.Width - 8;
                    }

                    // Clamp left
                    if (x < wa.Left + 8)
                    {
                        x = wa.Left + 8;
                    }

                    // Clamp bottom
                    if (y + desired.Height > wa.Bottom - 8)
                    {
                        // Unlike the other edges, the bottom case flips the menu above the cursor
                        // instead of pinning it to the edge: mouse Y 1000, height 150 and bottom
                        // 1040 give 1150 > 1032, so y = 850. The top clamp runs afterwards, so a
                        // flip that would go above the top is pinned at Top + 8.
                        y = mouse.Y - desired.Height;
                    }

                    // Clamp top
                    if (y < wa.Top + 8)
                    {
                        y = wa.Top + 8;
                    }

                    _popup.HorizontalOffset = x;
                    _popup.VerticalOffset = y;
                }

                _popup.IsOpen = true;
                // Takes focus so that OnLostFocus can close the menu once focus moves elsewhere;
                // the XAML marks the control Focusable for this.
                Focus();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Can be called repeatedly. Clearing the stored mod and view model keeps a later click
        /// from acting on an earlier selection.
        /// </summary>
        public void Hide()
        {
            _logger?.LogInformation("[MOD_CONTEXT_MENU] Hide called");
            if (_popup != null)
            {
                _popup.IsOpen = false;
            }
            this.Visibility = Visibility.Collapsed;
            _selectedMod = null;
            _viewModel = null;
        }

        /// <summary>
        /// Reports the popup's open state rather than the control's Visibility.
        /// </summary>
        public bool IsVisible => _popup?.IsOpen == true;

        /// <summary>
        /// Buttons mark the left-button press as handled, so this fires only for presses on the
        /// border or padding and closes the menu without an action.
        /// </summary>
        private void UserControl_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Close menu when clicking anywhere within the user control
            Hide();
        }

        private void UserControl_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Close menu when right-clicking anywhere within the user control
            Hide();
        }

        /// <summary>
        /// Logs the subscriber count before raising the event; Hide runs whether or not anything
        /// was raised.
        /// </summary>
        private void OpenInSteamWorkshop_Click(object sender, RoutedEventArgs e)
        {
            _logger?.LogInformation("[MOD_CONTEXT_MENU] OpenInSteamWorkshop_Click called");
            if (_selectedMod != null && _viewModel != null)
            {
                _logger?.LogInformation("[MOD_CONTEXT_MENU] OpenInSteamWorkshop clicked for mod: {ModName}", _selectedMod.DisplayName);
                _logger?.LogInformation("[MOD_CONTEXT_MENU] ModActionRequested event handler count: {Count}", ModActionRequested?.GetInvocationList()?.Length ?? 0);
                ModActionRequested?.Invoke(this, new ModActionEventArgs(ModAction.OpenInSteamWorkshop, _selectedMod, _viewModel));
                _logger?.LogInformation("[MOD_CONTEXT_MENU] ModActionRequested event raised");
            }
            else
            {
                _logger?.LogWarning("[MOD_CONTEXT_MENU] Missing selection/viewmodel. selectedNull={SelectedNull}, vmNull={VmNull}", _selectedMod == null, _viewModel == null);
            }
            Hide();
        }

        private void OpenFolder_Click(object sender, RoutedEventArgs e)
        {
            _logger?.LogInformation("[MOD_CONTEXT_MENU] OpenFolder_Click called");
            if (_selectedMod != null && _viewModel != null)
            {
                _logger?.LogInformation("[MOD_CONTEXT_MENU] OpenFolder clicked for mod: {ModName}", _selectedMod.DisplayName);
                ModActionRequested?.Invoke(this, new ModActionEventArgs(ModAction.OpenFolder, _selectedMod, _viewModel));
                _logger?.LogInformation("[MOD_CONTEXT_MENU] ModActionRequested event raised for OpenFolder");
            }
            else
            {
                _logger?.LogWarning("[MOD_CONTEXT_MENU] Missing selection/viewmodel. selectedNull={SelectedNull}, vmNull={VmNull}", _selectedMod == null, _viewModel == null);
            }
            Hide();
        }

        /// <summary>
        /// Uninstall, Update, RefreshStatus and the bulk handlers below follow the same pattern as
        /// the open handlers, without logging: raise one action only when both fields are set, then
        /// always hide.
        /// </summary>
        private void Uninstall_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedMod != null && _viewModel != null)
            {
                ModActionRequested?.Invoke(this, new ModActionEventArgs(ModAction.Uninstall, _selectedMod, _viewModel));
            }
            Hide();
        }

        private void Update_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedMod != null && _viewModel != null)
            {
                ModActionRequested?.Invoke(this, new ModActionEventArgs(ModAction.Update, _selectedMod, _viewModel));
            }
            Hide();
        }

        private void RefreshStatus_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedMod != null && _viewModel != null)
            {
                ModActionRequested?.Invoke(this, new ModActionEventArgs(ModAction.RefreshStatus, _selectedMod, _viewModel));
            }
            Hide();
        }

        /// <summary>
        /// The bulk actions carry only the mod passed to Show; the event has no list of the other
        /// selected mods.
        /// </summary>
        private void BulkUninstall_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedMod != null && _viewModel != null)
            {
                ModActionRequested?.Invoke(this, new ModActionEventArgs(ModAction.BatchUninstall, _selectedMod, _viewModel));
            }
            Hide();
        }

        private void BulkValidate_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedMod != null && _viewModel != null)
            {
                ModActionRequested?.Invoke(this, new ModActionEventArgs(ModAction.BulkValidate, _selectedMod, _viewModel));
            }
            Hide();
        }

        private void BulkReinstall_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedMod != null && _viewModel != null)
            {
                ModActionRequested?.Invoke(this, new ModActionEventArgs(ModAction.BulkReinstall, _selectedMod, _viewModel));
            }
            Hide();
        }

        /// <summary>
        /// Both server-usage buttons use this handler, so single and multiple selection raise the
        /// same ShowServerUsage action.
        /// </summary>
        private void ShowServerUsage_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedMod != null && _viewModel != null)
            {
                ModActionRequested?.Invoke(this, new ModActionEventArgs(ModAction.ShowServerUsage, _selectedMod, _viewModel));
            }
            Hide();
        }

        /// <summary>
        /// Because the popup and control are reused, each Show resets both button sets:
        /// single-selection items and the divider on one side, bulk items on the other. A name that
        /// FindName cannot resolve is skipped, and any exception leaves the visibility as it was.
        /// </summary>
        private void UpdateMenuVisibility(bool isMultipleSelection)
        {
            try
            {
                // Find controls by name
                var openInSteam = this.FindName("OpenInSteamButton") as Button;
                var openFolder = this.FindName("OpenFolderButton") as Button;
                var uninstall = this.FindName("UninstallButton") as Button;
                var update = this.FindName("UpdateButton") as Button;
                var refresh = this.FindName("RefreshStatusButton") as Button;
                var bulkUninstall = this.FindName("BulkUninstallButton") as Button;
                var bulkValidate = this.FindName("BulkValidateButton") as Button;
                var bulkReinstall = this.FindName("BulkReinstallButton") as Button;
                var showServerUsage = this.FindName("ShowServerUsageButton") as Button;
                var showServerUsageSingle = this.FindName("ShowServerUsageButtonSingle") as Button;
                var topDivider = this.FindName("TopDivider") as Border;

                if (isMultipleSelection)
                {
                    // Hide single-select actions
                    if (openInSteam != null) openInSteam.Visibility = Visibility.Collapsed;
                    if (openFolder != null) openFolder.Visibility = Visibility.Collapsed;
                    if (topDivider != null) topDivider.Visibility = Visibility.Collapsed;
                    if (uninstall != null) uninstall.Visibility = Visibility.Collapsed;
                    if (update != null) update.Visibility = Visibility.Collapsed;
                    if (refresh != null) refresh.Visibility = Visibility.Collapsed;
                    if (showServerUsageSingle != null) showServerUsageSingle.Visibility = Visibility.Collapsed;

                    // Show bulk actions
                    if (bulkUninstall != null) bulkUninstall.Visibility = Visibility.Visible;
                    if (bulkValidate != null) bulkValidate.Visibility = Visibility.Visible;
                    if (bulkReinstall != null) bulkReinstall.Visibility = Visibility.Visible;
                    if (showServerUsage != null) showServerUsage.Visibility = Visibility.Visible;
                }
                else
                {
                    // Show single-select actions
                    if (openInSteam != null) openInSteam.Visibility = Visibility.Visible;
                    if (openFolder != null) openFolder.Visibility = Visibility.Visible;
                    if (topDivider != null) topDivider.Visibility = Visibility.Visible;
                    if (uninstall != null) uninstall.Visibility = Visibility.Visible;
                    if (update != null) update.Visibility = Visibility.Visible;
                    if (refresh != null) refresh.Visibility = Visibility.Visible;
                    if (showServerUsageSingle != null) showServerUsageSingle.Visibility = Visibility.Visible;

                    // Hide bulk actions
                    if (bulkUninstall != null) bulkUninstall.Visibility = Visibility.Collapsed;
                    if (bulkValidate != null) bulkValidate.Visibility = Visibility.Collapsed;
                    if (bulkReinstall != null) bulkReinstall.Visibility = Visibility.Collapsed;
                    if (showServerUsage != null) showServerUsage.Visibility = Visibility.Collapsed;
                }
            }
            catch (Exception)
            {
            }
        }

        protected override void OnLostFocus(RoutedEventArgs e)
        {
            base.OnLostFocus(e);
            // Closes the menu as soon as focus leaves the control and its buttons.
            if (!IsKeyboardFocusWithin)
            {
                Hide();
            }
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);
            // Don't auto-hide on mouse leave to avoid interference with right-click
            // The menu will close when clicking outside or on an action
        }
    }

    /// <summary>
    /// Immutable; values are copied from the menu's fields at click time, so they stay valid after
    /// Hide clears those fields.
    /// </summary>
    public class ModActionEventArgs : EventArgs
    {
        public ModAction Action { get; }
        public ModDisplayDto Mod { get; }
        public ModDisplayViewModel ViewModel { get; }

        public ModActionEventArgs(ModAction action, ModDisplayDto mod, ModDisplayViewModel viewModel)
        {
            Action = action;
            Mod = mod;
            ViewModel = viewModel;
        }
    }
}
