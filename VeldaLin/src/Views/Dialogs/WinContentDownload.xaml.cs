/*
 * Dialog that looks up content packages in a package catalog, then downloads and installs the ones
 * the user selects, one after another. The constructor builds one ContentItem per missing or
 * optional id and picks the window text from those ids; on load, ListPackagesAsync fills each
 * item's catalog entry, installed state and status. Download_Click passes the chosen items to
 * InstallAsync in order. InstallAsync's Latest reporter only stores the newest progress in a
 * field, and a 250 ms timer reads it in ShowProgress. _cancel doubles as the busy flag, and
 * _applying marks the stage in which Close is disabled and closing does not cancel.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using VeldaLin.Controls.World3D.Godot;
using VeldaLin.Infrastructure;
using VeldaLin.Packages;
using Wpf.Ui.Controls;
using Button = Wpf.Ui.Controls.Button;
using TextBlock = System.Windows.Controls.TextBlock;

namespace VeldaLin.Views.Dialogs;

public partial class WinContentDownload : FluentWindow
{
	/// <summary>
	/// A row bound to the list. Set raises PropertyChanged only when the value really changes.
	/// Entry and IsInstalled raise nothing, so the bound row only updates through the other
	/// properties.
	/// </summary>
	private sealed class ContentItem : INotifyPropertyChanged
	{
		private bool _isSelected;

		private bool _isIndeterminate;

		private double _percent;

		private bool _canSelect = true;

		private string _status = "";

		private Visibility _progressVisibility = Visibility.Collapsed;

		public string Id { get; }

		public bool IsOptional { get; }

		/// <summary>
		/// Known ids get a display name, and any other id is shown as it is.
		/// </summary>
		public string Title => Id switch
		{
			"maps-h5" => "Maps", 
			"geodata-h5" => "GeoData", 
			"renderer-godot" => IsOptional ? "3D map (optional)" : "3D map", 
			_ => Id, 
		};

		public CatalogEntry Entry { get; set; }

		public bool IsInstalled { get; set; }

		public bool IsSelected
		{
			get
			{
				return _isSelected;
			}
			set
			{
				Set(ref _isSelected, value, "IsSelected");
			}
		}

		public bool CanSelect
		{
			get
			{
				return _canSelect;
			}
			set
			{
				Set(ref _canSelect, value, "CanSelect");
			}
		}

		public bool IsIndeterminate
		{
			get
			{
				return _isIndeterminate;
			}
			set
			{
				Set(ref _isIndeterminate, value, "IsIndeterminate");
			}
		}

		public string Status
		{
			get
			{
				return _status;
			}
			set
			{
				Set(ref _status, value, "Status");
			}
		}

		public double Percent
		{
			get
			{
				return _percent;
			}
			set
			{
				Set(ref _percent, value, "Percent");
			}
		}

		public Visibility ProgressVisibility
		{
			get
			{
				return _progressVisibility;
			}
			set
			{
				Set(ref _progressVisibility, value, "ProgressVisibility");
			}
		}

		public event PropertyChangedEventHandler PropertyChanged;

		public ContentItem(string id, bool optional)
		{
			Id = id;
			IsOptional = optional;
		}

		private void Set<T>(ref T field, T value, string name)
		{
			if (!EqualityComparer<T>.Default.Equals(field, value))
			{
				field = value;
				this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
			}
		}
	}

	/// <summary>
	/// Unlike Progress&lt;T&gt;, this posts nothing to the dispatcher: each report just overwrites
	/// _progress, so frequent reports cost one write and the timer shows only the latest value.
	/// </summary>
	private sealed class Latest : IProgress<DownloadProgress>
	{
		private readonly WinContentDownload _window;

		public Latest(WinContentDownload window)
		{
			_window = window;
		}

		public void Report(DownloadProgress value)
		{
			_window._progress = value;
		}
	}

	private readonly List<ContentItem> _items;

	private readonly PackageDownloader _downloader = PackageSource.CreateDownloader();

	private readonly ContentSetup _setup;

	private readonly DispatcherTimer _timer;

	/// <summary>
	/// Non-null exactly while Download_Click runs its installs; Busy is derived from it.
	/// </summary>
	private CancellationTokenSource _cancel;

	/// <summary>
	/// Set when a close was deferred during a download; the finally block of Download_Click then
	/// closes the window.
	/// </summary>
	private bool _closeRequested;

	private bool _listed;

	/// <summary>
	/// These three are volatile because the install callback can write them off the UI thread while
	/// the timer reads them on it.
	/// </summary>
	private volatile bool _applying;

	private volatile ContentItem _active;

	private volatile DownloadProgress _progress;

	public WinContentDownload(IEnumerable<string> missing, IEnumerable<string> optional = null)
	{
		InitializeComponent();
		_setup = PackageSource.CreateSetup(_downloader);
		// Required ids come first, then optional ones; a null optional list adds none.
		_items = missing.Select((string id) => new ContentItem(id, optional: false)).Concat(optional?.Select((string id) => new ContentItem(id, optional: true)) ?? Enumerable.Empty<ContentItem>()).ToList();
		List<string> notOnDisk = RequiredContent.Missing(AppDomain.CurrentDomain.BaseDirectory);
		// With no renderer item and every id on disk, the dialog is an update; if every item is
		// the renderer, it is the 3D map download; mixed lists keep the XAML text. An empty list
		// takes the first branch.
		if (_items.All((ContentItem i) => i.Id != "renderer-godot" && !notOnDisk.Contains(i.Id)))
		{
			base.Title = (titleBar.Title = "Update Game Data");
			txtIntro.Text = "VeldaLin downloads only the files that changed. Files that you changed are kept.";
		}
		else if (_items.All((ContentItem i) => i.Id == "renderer-godot"))
		{
			base.Title = (titleBar.Title = "Download the 3D Map");
			txtIntro.Text = "The 3D map is an optional package. It adds the 3D view of the map tab, the 3D character selection and the character preview. They need the L2.exe of the Lineage II client of the account.";
		}
		lstItems.ItemsSource = _items;
		// Ticks every 250 ms at background priority on this window's dispatcher; the Closed
		// handler stops it.
		_timer = new DispatcherTimer(TimeSpan.FromMilliseconds(250.0), DispatcherPriority.Background, delegate
		{
			ShowProgress();
		}, base.Dispatcher);
		base.Loaded += async delegate
		{
			await ListPackagesAsync();
		};
		// Captured once so that EndDownload pairs with this BeginDownload.
		ContentUpdateService updates = App.ContentUpdates;
		updates?.BeginDownload();
		base.Closed += delegate
		{
			updates?.EndDownload();
			_timer.Stop();
			_downloader.Dispose();
		};
	}

	private bool Busy => _cancel != null;

	private async Task ListPackagesAsync()
	{
		txtMessage.Text = "Contacting packages.example...";
		btnDownload.IsEnabled = false;
		try
		{
			IReadOnlyDictionary<string, string[]> environment = PackageSource.Environment;
			List<string> ids = _items.Select((ContentItem i) => i.Id).ToList();
			// The catalog query runs on the thread pool, and the continuation returns to the UI
			// thread because it sets item properties and controls.
			List<CatalogEntry> catalog = await Task.Run(() => _setup.FindAsync(ids, environment)).ConfigureAwait(continueOnCapturedContext: true);
			foreach (ContentItem item in _items)
			{
				item.Entry = catalog.FirstOrDefault((CatalogEntry e) => e.Id == item.Id);
				item.IsInstalled = item.Entry != null && IsInstalled(item.Id, item.Entry.Version);
				item.CanSelect = item.Entry != null && !item.IsInstalled;
				// An optional item is preselected only when it is the only item, as in the
				// 3D-map-only dialog.
				item.IsSelected = item.CanSelect && (!item.IsOptional || _items.Count == 1);
				// A recorded version with the files still on disk means only changed files are
				// fetched, so the size shown is an upper bound ("up to").
				bool delta = item.Entry != null && _setup.InstalledVersion(item.Id) != null && !RequiredContent.Missing(AppDomain.CurrentDomain.BaseDirectory).Contains(item.Id);
				item.Status = ((item.Entry == null) ? "Not available for this version of VeldaLin." : (item.IsInstalled ? ("Version " + item.Entry.Version + " is installed.") : ("Version " + item.Entry.Version + (delta ? " - download up to " : " - download ") + Size(item.Entry.DownloadSize) + ", " + Size(item.Entry.Size) + " on disk.")));
			}
			_listed = true;
			txtMessage.Text = "";
			bool any = _items.Any((ContentItem i) => i.CanSelect);
			btnDownload.IsEnabled = any;
			if (!any)
			{
				btnClose.Content = "Close";
			}
		}
		catch (Exception ex)
		{
			// _listed stays false, so the button reads "Try again" and the next click runs the
			// listing again.
			Logger.Warning("Package list is not available: " + ex.Message);
			txtMessage.Text = "The package list is not available. Check the internet connection, then try again.\n" + ex.Message;
			btnDownload.Content = "Try again";
			btnDownload.IsEnabled = true;
		}
	}

	private async void Download_Click(object sender, RoutedEventArgs e)
	{
		if (!_listed)
		{
			btnDownload.Content = "Download";
			await ListPackagesAsync();
			return;
		}
		// The smallest downloads go first.
		List<ContentItem> chosen = (from i in _items
			where i.IsSelected && i.Entry != null && !i.IsInstalled
			orderby i.Entry.DownloadSize
			select i).ToList();
		if (chosen.Count != 0)
		{
			// A non-null _cancel makes Busy true, which turns Close into Pause.
			_cancel = new CancellationTokenSource();
			btnDownload.IsEnabled = false;
			btnClose.Content = "Pause";
			txtMessage.Text = "VeldaLin is available again after you close this window. Pause stops the download.";
			foreach (ContentItem item in _items)
			{
				item.CanSelect = false;
			}
			// Stays true if any install throws or is cancelled, so the button then offers
			// "Resume".
			bool interrupted = true;
			try
			{
				foreach (ContentItem item in chosen)
				{
					await InstallAsync(item, _cancel.Token).ConfigureAwait(continueOnCapturedContext: true);
				}
				interrupted = false;
				bool data = chosen.Any((ContentItem i) => i.Id != "renderer-godot");
				bool map = chosen.Any((ContentItem i) => i.Id == "renderer-godot");
				txtMessage.Text = ((data ? "Installed. An open map shows the new data after the character moves to another region, or after a restart. " : "Installed. ") + (map ? "Select 3D on the map tab to open the 3D map." : ""));
			}
			catch (OperationCanceledException)
			{
				txtMessage.Text = "Paused. The downloaded part is kept.";
			}
			catch (Exception ex)
			{
				Logger.Error(ex, "Content download failed");
				txtMessage.Text = "The download failed. The downloaded part is kept.\n" + ex.Message;
			}
			finally
			{
				// Resets the busy state so a later click can start again; installed items keep
				// their progress bar at 100.
				_active = null;
				_cancel.Dispose();
				_cancel = null;
				_applying = false;
				foreach (ContentItem item in _items)
				{
					item.CanSelect = item.Entry != null && !item.IsInstalled;
					item.IsIndeterminate = false;
					if (!item.IsInstalled)
					{
						item.ProgressVisibility = Visibility.Collapsed;
					}
				}
				bool any = _items.Any((ContentItem i) => i.Entry != null && !i.IsInstalled);
				btnDownload.Content = (interrupted ? "Resume" : "Download");
				btnDownload.IsEnabled = any;
				btnDownload.Visibility = (any ? Visibility.Visible : Visibility.Collapsed);
				btnClose.Content = (any ? "Later" : "Close");
				btnClose.IsEnabled = true;
				// A close deferred by OnClosing happens now that Busy is false.
				if (_closeRequested)
				{
					Close();
				}
			}
		}
	}

	private async Task InstallAsync(ContentItem item, CancellationToken cancel)
	{
		// Checked before each item, so a Pause between items stops the loop.
		cancel.ThrowIfCancellationRequested();
		_progress = null;
		_applying = false;
		btnClose.IsEnabled = true;
		item.Status = "Checking...";
		item.IsIndeterminate = true;
		item.ProgressVisibility = Visibility.Visible;
		_active = item;
		bool renderer = item.Id == "renderer-godot";
		// For the renderer package, the callback stops running 3D renderers and waits up to 5000
		// ms for them to exit. It then sets _applying, which stops ShowProgress and disables
		// Close. The posted UI update checks _applying again, so it does nothing if the install
		// has already finished.
		await _setup.InstallAsync(item.Entry, new Latest(this), delegate
		{
			if (renderer)
			{
				Dispatcher.Invoke((Action)GodotMapView.StopRenderers);
				if (!GodotRenderer.WaitForAllExited(5000))
				{
					Logger.Warning("A 3D map renderer did not end before the update.");
				}
			}
			_applying = true;
			Dispatcher.BeginInvoke((Action)delegate
			{
				if (_applying)
				{
					btnClose.IsEnabled = false;
					item.Status = "Installing...";
					item.IsIndeterminate = true;
				}
			});
		}, cancel);
		_active = null;
		_applying = false;
		item.IsInstalled = true;
		item.IsIndeterminate = false;
		item.Percent = 100.0;
		item.Status = "Version " + item.Entry.Version + " is installed.";
		Logger.Info("Installed package " + item.Id + " " + item.Entry.Version);
		if (renderer)
		{
			// Lets other users of the 3D runtime know the renderer changed.
			GodotRuntime.NotifyChanged();
		}
	}

	/// <summary>
	/// The 3D map: a recorded version, or a renderer already on disk with that version, counts as installed.
	/// </summary>
	private bool IsInstalled(string id, string version)
	{
		// Other packages count as installed only if the recorded version matches and their files
		// are present.
		if (id != "renderer-godot")
		{
			return _setup.InstalledVersion(id) == version && !RequiredContent.Missing(AppDomain.CurrentDomain.BaseDirectory).Contains(id);
		}
		if (_setup.InstalledVersion(id) == version)
		{
			return true;
		}
		RendererModule found = GodotRuntime.Find();
		return found?.Version != null && found.Version.ToString(3) == version;
	}

	private void ShowProgress()
	{
		ContentItem item = _active;
		DownloadProgress p = _progress;
		// Skipped with no active item, no report yet, while applying, or when the total is 0,
		// which also avoids dividing by zero.
		if (item != null && !(p == null) && !_applying && p.Total > 0)
		{
			item.IsIndeterminate = false;
			item.Percent = p.Received * 100.0 / p.Total;
			item.Status = string.Format("Downloading: {0} of {1}, {2} of {3} files, {4}/s", Size(p.Received), Size(p.Total), p.FilesDone, p.FilesTotal, Size((long)p.BytesPerSecond));
		}
	}

	private void Close_Click(object sender, RoutedEventArgs e)
	{
		if (Busy)
		{
			_cancel.Cancel();
		}
		else
		{
			Close();
		}
	}

	protected override void OnClosing(CancelEventArgs e)
	{
		// While busy and the main window is visible, the close is deferred until the download loop
		// ends. During the applying stage nothing is cancelled, so the install finishes first.
		// Otherwise the close goes ahead, and a running download is cancelled.
		if (Busy && Application.Current.MainWindow?.IsVisible == true)
		{
			e.Cancel = true;
			_closeRequested = true;
			if (!_applying)
			{
				_cancel.Cancel();
			}
		}
		else
		{
			_cancel?.Cancel();
		}
		base.OnClosing(e);
	}

	private static string Size(long bytes)
	{
		// 1073741824 bytes is 1 GiB: 1610612736 gives "1.50 GB", and 524288000 gives "500.0 MB".
		if (bytes >= 1073741824)
		{
			return (bytes / 1073741824.0).ToString("0.00") + " GB";
		}
		return (bytes / 1048576.0).ToString("0.0") + " MB";
	}
}
