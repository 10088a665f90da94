/*
 * Shows a right-click menu for a mod inside a reusable Popup and turns each menu button press into
 * a ModActionRequested event. Show stores the mod and view model, switches between single-mod and
 * bulk buttons, measures the control, and offsets the popup so it stays inside the monitor's work
 * area. Every click handler raises the event with the stored mod and view model, then calls Hide,
 * which closes the popup and clears that state. The popup also closes on clicks outside it, on
 * presses on the control itself, and when the control loses focus.
 */
using PelleZa.Data.DTOs;
using PelleZa.ViewModels;
using Microsoft.Extensions.Logging;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace PelleZa.Controls;

public partial class ModContextMenu : UserControl {
	/// <summary>
	/// Set by Show and cleared by Hide, so each click handler must read them before it hides the
	/// menu.
	/// </summary>
	private ModDisplayDto? _selectedMod;
	private ModDisplayViewModel? _viewModel;
	private readonly Microsoft.Extensions.Logging.ILogger<ModContextMenu>? _logger;
	/// <summary>
	/// Created on the first Show with this control as its child, then reused by every later Show.
	/// </summary>
	private Popup? _popup;
	
	/// <summary>
	/// Subscribers do the actual work; this control only reports which action was picked.
	/// </summary>
	public event EventHandler<ModActionEventArgs>? ModActionRequested;

	public ModContextMenu()
	{
		InitializeComponent();
		// The logger comes from the app's service provider when one is registered; if resolving it
		// throws or finds nothing, the field stays null and every log call is skipped.
		try { _logger = ((App)System.Windows.Application.Current).ServiceProvider?.GetService(typeof(Microsoft.Extensions.Logging.ILogger<ModContextMenu>)) as Microsoft.Extensions.Logging.ILogger<ModContextMenu>; } catch {}
	}
	
	public void Show(ModDisplayDto mod, ModDisplayViewModel viewModel, Point position, bool isMultipleSelection = false)
	{
		try {
			// A null mod or view model logs a warning and returns without opening anything.
			if (mod == null || viewModel == null) { _logger?.LogWarning("[MOD_CONTEXT_MENU] Show called with null mod/viewModel. modNull={ModNull}, vmNull={VmNull}", mod == null, viewModel == null); return; }
		_selectedMod = mod;
		_viewModel = viewModel;
		// The view model becomes the DataContext, so bindings in the menu's XAML resolve against
		// it.
		DataContext = viewModel;

		if (_popup == null)
		{
			_popup = new Popup
			{
				Child = this,
				Placement = PlacementMode.Mouse,
				StaysOpen = false,
				AllowsTransparency = true,
				PopupAnimation = PopupAnimation.Fade
			};

			// With StaysOpen false, the popup closes itself on clicks outside it; collapsing the
			// control here keeps its visibility in step with that close.
			_popup.Closed += (_, __) => Visibility = Visibility.Collapsed;
		}

		var window = Application.Current.MainWindow;
		_popup.PlacementTarget = window;

		// Update menu visibility based on selection mode
		UpdateMenuVisibility(isMultipleSelection);

		// The control must be visible before Measure, because a collapsed element measures to zero
		// size.
		Visibility = Visibility.Visible;

		// Without a main window the clamping is skipped, and the popup opens at the raw mouse
		// position with its previous offsets.
		if (window != null)
		{
			// Ensure desired size is calculated
			Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
			var popupSize = DesiredSize;

			// Get mouse position in screen coordinates
			var mousePos = window.PointToScreen(System.Windows.Input.Mouse.GetPosition(window));
			var source = PresentationSource.FromVisual(window);
			// PointToScreen returns device pixels; TransformFromDevice converts the point to
			// device-independent units, the same units as DesiredSize and the work area.
			if (source?.CompositionTarget != null) mousePos = source.CompositionTarget.TransformFromDevice.Transform(mousePos);

			// Calculate screen position
			// Try to use window's monitor work area via WindowPlacementService if available
			var workingArea = SystemParameters.WorkArea;
			try {
			  var wps = ((App)Application.Current).ServiceProvider?.GetService(typeof(PelleZa.Services.UI.WindowPlacementService)) as PelleZa.Services.UI.WindowPlacementService;
			  // SystemParameters.WorkArea describes the primary monitor. When the placement
			  // service is registered, it supplies the area for the window's own monitor, and any
			  // failure keeps the primary value.
			  if (wps != null) workingArea = wps.GetWorkingArea(window);
			} catch {}

			double desiredX = mousePos.X;
			double desiredY = mousePos.Y;
			double screenX = desiredX;
			double screenY = desiredY;

			// Clamp to working area with padding
			var screenRight = workingArea.Right - 8;
			// Eight units of padding on each side; for example, a work area 0..1920 wide leaves a
			// usable range of 8..1912.
			var screenBottom = workingArea.Bottom - 8;
			var screenLeft = workingArea.Left + 8;
			var screenTop = workingArea.Top + 8;

			// Adjust horizontal position
			if (screenX + popupSize.Width > screenRight)
			{
				// Overflow on the right shifts the menu left: a mouse X of 1900 and a width of 200
				// give 2100 > 1912, so X becomes 1712.
				screenX = screenRight - popupSize.Width;
			}
			if (screenX < screenLeft)
			{
				screenX = screenLeft;
			}

			// Adjust vertical position
			if (screenY + popupSize.Height > screenBottom)
			{
				// Vertical overflow flips the menu above the cursor rather than shifting it: a
				// mouse Y of 1000, a height of 150 and a bottom limit of 1032 give 1150 > 1032, so
				// Y becomes 850. The top clamp then catches menus taller than the space above the
				// cursor.
				screenY = desiredY - popupSize.Height;
			}
			if (screenY < screenTop)
			{
				screenY = screenTop;
			}

			// PlacementMode.Mouse positions the popup relative to the mouse point, so the clamped
			// position becomes a delta from it; in the examples above, the offsets are -188 and
			// -150.
			_popup.HorizontalOffset = screenX - desiredX;
			_popup.VerticalOffset = screenY - desiredY;
		}

		_popup.IsOpen = true;
		// Taking focus here is what lets OnLostFocus close the menu when focus moves elsewhere.
		this.Focus();
		} catch (Exception) { }
	}
	
	/// <summary>
	/// Closes the popup, collapses the control and drops the stored mod and view model; a click
	/// that arrives afterwards finds no selection and raises nothing.
	/// </summary>
	public void Hide()
	{
		_logger?.LogInformation("[MOD_CONTEXT_MENU] Hide called");
		if (_popup != null)
		{
			_popup.IsOpen = false;
		}
		Visibility = Visibility.Collapsed;
		_selectedMod = null;
		_viewModel = null;
	}
	
	/// <summary>
	/// Reports whether the popup is open, which can differ from the element's own visibility state.
	/// </summary>
	public bool IsVisible => _popup?.IsOpen == true;

	/// <summary>
	/// Any left or right press that reaches the control itself closes the menu.
	/// </summary>
	private void UserControl_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
	{
		Hide();
	}

	private void UserControl_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
	{
		Hide();
	}

	private void OpenInSteamWorkshop_Click(object sender, RoutedEventArgs e)
	{
		_logger?.LogInformation("[MOD_CONTEXT_MENU] OpenInSteamWorkshop_Click called");
		// The event fires only when Show has stored both values; otherwise a warning is logged,
		// and the menu still closes.
		if (_selectedMod != null && _viewModel != null)
		{
			_logger?.LogInformation("[MOD_CONTEXT_MENU] OpenInSteamWorkshop clicked for mod: {ModName}", _selectedMod.DisplayName);
			// Logs the subscriber count, zero when there are none, which shows whether anything
			// will act on the request.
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
	/// The remaining single-mod handlers follow the same pattern without logging: raise the event
	/// when a selection exists, then hide.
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
	/// Bulk actions still carry only the right-clicked mod and the view model; the event args hold
	/// no list of selected mods.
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
	
	private void ShowServerUsage_Click(object sender, RoutedEventArgs e)
	{
		if (_selectedMod != null && _viewModel != null)
		{
			ModActionRequested?.Invoke(this, new ModActionEventArgs(ModAction.ShowServerUsage, _selectedMod, _viewModel));
		}
		Hide();
	}

	/// <summary>
	/// Shows either the single-mod buttons or the bulk buttons, never both sets. Each button is
	/// looked up by name, and a missing one is skipped. The server-usage action has a separate
	/// button for each mode.
	/// </summary>
	private void UpdateMenuVisibility(bool isMultipleSelection)
	{
		try
		{
			// Single-mod actions
			var openInSteamButton = FindName("OpenInSteamButton") as Button;
			var openFolderButton = FindName("OpenFolderButton") as Button;
			var uninstallButton = FindName("UninstallButton") as Button;
			var updateButton = FindName("UpdateButton") as Button;
			var refreshStatusButton = FindName("RefreshStatusButton") as Button;
			
			// Bulk operations
			var bulkUninstallButton = FindName("BulkUninstallButton") as Button;
			var bulkValidateButton = FindName("BulkValidateButton") as Button;
			var bulkReinstallButton = FindName("BulkReinstallButton") as Button;
			var showServerUsageButton = FindName("ShowServerUsageButton") as Button;
			var showServerUsageButtonSingle = FindName("ShowServerUsageButtonSingle") as Button;

			if (isMultipleSelection)
			{
				// Hide single-mod actions
				if (openInSteamButton != null) openInSteamButton.Visibility = Visibility.Collapsed;
				if (openFolderButton != null) openFolderButton.Visibility = Visibility.Collapsed;
				if (uninstallButton != null) uninstallButton.Visibility = Visibility.Collapsed;
				if (updateButton != null) updateButton.Visibility = Visibility.Collapsed;
				if (refreshStatusButton != null) refreshStatusButton.Visibility = Visibility.Collapsed;
				if (showServerUsageButtonSingle != null) showServerUsageButtonSingle.Visibility = Visibility.Collapsed;

				// Show bulk actions
				if (bulkUninstallButton != null) bulkUninstallButton.Visibility = Visibility.Visible;
				if (bulkValidateButton != null) bulkValidateButton.Visibility = Visibility.Visible;
				if (bulkReinstallButton != null) bulkReinstallButton.Visibility = Visibility.Visible;
				if (showServerUsageButton != null) showServerUsageButton.Visibility = Visibility.Visible;
			}
			else
			{
				// Show single-mod actions
				if (openInSteamButton != null) openInSteamButton.Visibility = Visibility.Visible;
				if (openFolderButton != null) openFolderButton.Visibility = Visibility.Visible;
				if (uninstallButton != null) uninstallButton.Visibility = Visibility.Visible;
				if (updateButton != null) updateButton.Visibility = Visibility.Visible;
				if (refreshStatusButton != null) refreshStatusButton.Visibility = Visibility.Visible;
				if (showServerUsageButtonSingle != null) showServerUsageButtonSingle.Visibility = Visibility.Visible;

				// Hide bulk actions
				if (bulkUninstallButton != null) bulkUninstallButton.Visibility = Visibility.Collapsed;
				if (bulkValidateButton != null) bulkValidateButton.Visibility = Visibility.Collapsed;
				if (bulkReinstallButton != null) bulkReinstallButton.Visibility = Visibility.Collapsed;
				if (showServerUsageButton != null) showServerUsageButton.Visibility = Visibility.Collapsed;
			}
		}
		catch (Exception)
		{
		}
	}
	
	/// <summary>
	/// Losing keyboard focus, which Show grants when the menu opens, closes the menu.
	/// </summary>
	protected override void OnLostFocus(RoutedEventArgs e)
	{
		base.OnLostFocus(e);
		Hide();
	}

	protected override void OnMouseLeave(MouseEventArgs e)
	{
		base.OnMouseLeave(e);
		// Don't auto-hide on mouse leave - let user explicitly close or lose focus
	}
}
