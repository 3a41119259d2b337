/*
 * Runs the main window's account and update actions. It checks for updates and shows a status line
 * that fades, lists and removes the license's registered computers, sets or changes the account
 * password, and handles window close. Each license handler reads the license from the running App
 * and does nothing when there is none. The shared _computersBusy flag stops device loads and
 * removals from overlapping. _updateMsgToken lets only the newest update check clear the status
 * text.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Windows.Documents;
using System.Runtime.CompilerServices;
using App.Strings;
using App.Tracking;
using Input;
using TelraRo.App.Overlay;
using TelraRo.Core.Engine;
using TelraRo.Core.Licensing;
using Clipboard = System.Windows.Clipboard;
using WinColor = System.Windows.Media.Color;
using WinFlowDirection = System.Windows.FlowDirection;
using AppStartup = System.Windows.StartupEventArgs;
using LogLevel = TelraRo.Core.Engine.LogLevel;
using License = Input.License;

namespace TelraRo.App;

public partial class MainWindow : Window
{
	/// <summary>
	/// Calls Grow with 1.18 on mouse enter and 1.0 on leave, so leaving puts the border back to its
	/// base scale.
	/// </summary>
	private sealed class HoverGrowHandler
	{
		public Border HoverBorder;

		public HoverGrowHandler()
		{
		}

		internal void OnMouseEnter(object sender, MouseEventArgs e)
		{
			MainWindow.Grow(HoverBorder, 1.18);
		}

		internal void OnMouseLeave(object sender, MouseEventArgs e)
		{
			MainWindow.Grow(HoverBorder, 1.0);
		}
	}

	/// <summary>
	/// Clearing the local Background and BorderBrush values lets the border fall back to its styled
	/// or inherited brushes.
	/// </summary>
	private sealed class BorderResetHandler
	{
		public Border ResetBorder;

		public BorderResetHandler()
		{
		}

		internal void ClearBorderColors(object sender, EventArgs e)
		{
			ResetBorder.ClearValue(Border.BackgroundProperty);
			ResetBorder.ClearValue(Border.BorderBrushProperty);
		}
	}

	private async void CheckUpdateButton_Click(object sender, RoutedEventArgs e)
	{
		CheckUpdateButton.IsEnabled = false;
		// The incremented token marks this check as the latest, so a fade still pending from an
		// earlier check sees a different value and leaves this message alone.
		int token = ++_updateMsgToken;
		// Passing null removes any running opacity animation; without this, a fade in progress
		// would override the Opacity of 1 set next.
		UpdateStatusText.BeginAnimation(UIElement.OpacityProperty, null);
		UpdateStatusText.Opacity = 1.0;
		UpdateStatusText.Text = StringTable.StringAt450();
		StepKind result = await UpdateCoordinator.ResolveUpdate(_settings.AutoUpdate);
		string text;
		switch (result)
		{
		case StepKind.Ready:
			text = StringTable.StringAt451();
			break;
		case StepKind.Active:
			// A null engine counts as not running, so the not-running text is chosen.
			text = ((_engine?.IsRunning ?? false) ? StringTable.StringAt453() : StringTable.StringAt452());
			break;
		case StepKind.Paused:
			text = ((_engine?.IsRunning ?? false) ? StringTable.StringAt455() : StringTable.StringAt454());
			break;
		case StepKind.Initial:
			text = StringTable.StringAt456();
			break;
		default:
			text = StringTable.StringAt457();
			break;
		}
		UpdateStatusText.Text = text;
		CheckUpdateButton.IsEnabled = true;
		if (result == StepKind.Active || result == StepKind.Paused)
		{
			_updateBarHidden = null;
		}
		Refresh();
		// Only Initial, Ready and Done fade after the delay. Active, Paused and any other result
		// keep their text until the next check.
		if (result == StepKind.Initial || result == StepKind.Ready || result == StepKind.Done)
		{
			_ = FadeUpdateMessageAsync(token);
		}
	}

	private async void RemoveComputerButton_Click(object sender, RoutedEventArgs e)
	{
		License license = (Application.Current as App)?.License;
		// Each row's ComputerRow sits in the button's Tag. A click is ignored while a load or
		// removal is in progress.
		if (license == null || sender is not FrameworkElement { Tag: ComputerRow row } || _computersBusy)
		{
			return;
		}
		if (new ConfirmCloseDialog(StringTable.StringAt458() + row.Name + StringTable.StringAt71(), StringTable.StringAt459(), StringTable.StringAt460(), StringTable.StringAt331())
		{
			Owner = this
		}.ShowDialog() != true)
		{
			return;
		}
		ShowComputersMessage(StringTable.StringAt461());
		_computersBusy = true;
		// An empty result counts as success and is reported with the row's name; any other text is
		// shown as the status. The busy flag is cleared first, because LoadComputersAsync returns
		// at once while it is set.
		string message = await license.RemoveDeviceAsync(row.Id);
		_computersBusy = false;
		await LoadComputersAsync((message.Length == 0) ? (row.Name + StringTable.StringAt462()) : message);
	}

	private async Task FadeUpdateMessageAsync(int token)
	{
		// The message stays fully visible for 4500 ms, then fades to zero over 400 ms.
		await Task.Delay(4500);
		if (token == _updateMsgToken)
		{
			DoubleAnimation animation = new DoubleAnimation(0.0, TimeSpan.FromMilliseconds(400.0));
			// A check started during the fade shows its own message, which must stay.
			animation.Completed += (_, _) =>
			{
				if (token == _updateMsgToken)
				{
					UpdateStatusText.Text = "";
				}
			};
			UpdateStatusText.BeginAnimation(UIElement.OpacityProperty, animation);
		}
	}

	private async Task LoadComputersAsync(string statusMessage)
	{
		License license = (Application.Current as App)?.License;
		if (license == null || license.Status != LicenseStatus.Active)
		{
			ComputersSection.Visibility = Visibility.Collapsed;
			return;
		}
		if (_computersBusy)
		{
			return;
		}
		_computersBusy = true;
		try
		{
			ComputersSection.Visibility = Visibility.Visible;
			// The loading text appears only when the list is empty, so a refresh keeps the old
			// rows on screen until new ones arrive.
			if (ComputersList.Items.Count == 0)
			{
				ShowComputersMessage(StringTable.StringAt463());
			}
			ComputerListing listing = await license.LoadDevicesAsync();
			// A computer with no LastSeen value gets an empty date string.
			ComputersList.ItemsSource = listing.GetComputers().Select(c => new ComputerRow(c.Id, c.Name, c.LastSeen is DateTimeOffset seen ? DateDisplay.Short(seen) : "", c.IsCurrent)).ToList();
			List<string> messages = new List<string>();
			if (!string.IsNullOrEmpty(statusMessage))
			{
				messages.Add(statusMessage);
			}
			// A notice from the listing takes precedence. The limit text appears only when a
			// maximum is known and more than one computer is listed.
			if (!string.IsNullOrEmpty(listing.GetNotice()))
			{
				messages.Add(listing.GetNotice());
			}
			else if (listing.GetMaxComputers() is int value && listing.GetComputers().Count > 1)
			{
				messages.Add(License.FormatComputerLimit(value));
			}
			ShowComputersMessage(string.Join(StringTable.StringAt137(), messages));
		}
		finally
		{
			_computersBusy = false;
		}
	}

	private async Task LoadPasswordSectionAsync()
	{
		License license = (Application.Current as App)?.License;
		if (license == null || license.Status != LicenseStatus.Active)
		{
			_hasPassword = null;
		}
		else
		{
			_hasPassword = await license.HasPasswordAsync();
		}
		// A null _hasPassword hides the section; true or false picks the button text.
		PasswordSection.Visibility = ((!_hasPassword.HasValue) ? Visibility.Collapsed : Visibility.Visible);
		if (_hasPassword.HasValue)
		{
			ChangePasswordButton.Content = License.PasswordButtonText(_hasPassword.Value);
		}
		ResetPasswordForm();
	}

	private async void OnClosing(object sender, CancelEventArgs e)
	{
		// Confirmation is asked only when the engine runs with live tables. The close is cancelled
		// first, so the window stays open during the dialog and the stop.
		if ((_engine?.IsRunning ?? false) && LiveTables().Count > 0)
		{
			e.Cancel = true;
			if (!(new ConfirmCloseDialog
			{
				Owner = this
			}.ShowDialog() ?? false))
			{
				return;
			}
			_timer.Stop();
			CloseAllRng();
			_keys?.Dispose();
			_outline?.Dispose();
			// Unhooking before the queued Close stops the second Closing event from asking again.
			Closing -= OnClosing;
			try
			{
				await _engine.StopAsync();
			}
			catch
			{
			}
			// The engine has stopped, so the hands written while stopping are counted before the
			// counter's last write.
			_usage?.Dispose();
			// Close is queued on the dispatcher rather than called inside this Closing handler.
			Dispatcher.BeginInvoke(new Action(Close));
			return;
		}
		_timer.Stop();
		CloseAllRng();
		_keys?.Dispose();
		_outline?.Dispose();
		// The local copy ensures that the continuation disposes the counter captured here.
		PersistentCounter usage = _usage;
		try
		{
			// A failed flush is only logged, so closing continues.
			usage?.Flush();
		}
		catch (Exception exception)
		{
			Logger.WriteLog(StringTable.StringAt464() + exception.Message);
		}
		// The counter is disposed once the engine has stopped, so hands written while stopping still count.
		(_engine?.StopAsync() ?? Task.CompletedTask).ContinueWith(_ => usage?.Dispose(), TaskScheduler.Default);
	}

	private async void SavePasswordButton_Click(object sender, RoutedEventArgs e)
	{
		License license = (Application.Current as App)?.License;
		if (license == null)
		{
			return;
		}
		SavePasswordButton.IsEnabled = false;
		// Only a known false means no password exists yet. A null value takes the change path,
		// which needs the current password.
		bool isInitialSetup = _hasPassword == false;
		ShowPasswordMessage(isInitialSetup ? StringTable.StringAt467() : StringTable.StringAt466());
		_setPasswordCts = new CancellationTokenSource();
		try
		{
			string result;
			if (isInitialSetup)
			{
				result = await license.SetPasswordInBrowserAsync(NewPasswordBox.Password, NewPasswordAgainBox.Password, null, _setPasswordCts.Token, null);
			}
			else
			{
				result = await license.UpdatePasswordAsync(CurrentPasswordBox.Password, NewPasswordBox.Password, NewPasswordAgainBox.Password);
			}
			// An empty result means success. Reloading the section refreshes the button text and
			// resets the form before the success message.
			if (result.Length == 0)
			{
				await LoadPasswordSectionAsync();
				ShowPasswordMessage(isInitialSetup ? StringTable.StringAt469() : StringTable.StringAt468());
			}
			else
			{
				ShowPasswordMessage(result);
			}
		}
		finally
		{
			SavePasswordButton.IsEnabled = true;
			_setPasswordCts?.Dispose();
			_setPasswordCts = null;
		}
	}

	private async Task StopEngineAsync()
	{
		try
		{
			// The stop happens only if the engine is running. A failure is logged and reported,
			// and Refresh runs either way.
			if (_engine?.IsRunning ?? false)
			{
				await _engine.StopAsync();
			}
		}
		catch (Exception exception)
		{
			Logger.WriteLog(StringTable.StringAt184() + exception);
			Info(StringTable.StringAt185());
		}
		Refresh();
	}
}
