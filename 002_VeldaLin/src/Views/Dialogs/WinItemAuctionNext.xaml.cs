using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Markup;
using VeldaLin.Events;

namespace VeldaLin.Views.Dialogs;

public class WinItemAuctionNext : Window, IComponentConnector
{
	internal VeldaLin.Lineage.Controls.ItemIcon itemIcon;
	internal System.Windows.Controls.TextBlock itemName;
	internal System.Windows.Controls.TextBlock itemDescription;
	internal System.Windows.Controls.TextBlock startingBid;
	internal System.Windows.Controls.TextBlock startingTime;
	private bool _contentLoaded;

	public WinItemAuctionNext()
	{
		InitializeComponent();
	}

	public void SetInfo(ItemAuctionInfo info)
	{
		itemIcon.DataContext = info.NextItem;
		itemName.Text = WinItemAuction.DisplayName(info.NextItem);
		itemDescription.Text = WinItemAuction.Description(info.NextItem);
		startingBid.Text = "Starting bid: " + info.NextStartingBid.ToString("N0") + " Adena";
		startingTime.Text = ((info.NextStartSeconds == 0L) ? "Not scheduled" : DateTimeOffset.FromUnixTimeSeconds(info.NextStartSeconds).LocalDateTime.ToString("yyyy/MM/dd HH:mm", CultureInfo.InvariantCulture));
	}

	private void btnClose_Click(object sender, RoutedEventArgs e)
	{
		Close();
	}

	public void InitializeComponent()
	{
		if (!_contentLoaded)
		{
			_contentLoaded = true;
			Application.LoadComponent(this, new Uri("/VeldaLin;component/views/dialogs/winitemauctionnext.xaml", UriKind.Relative));
		}
	}

	[DebuggerNonUserCode]
	[GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
	[EditorBrowsable(EditorBrowsableState.Never)]
	void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target)
	{
		switch (connectionId)
		{
		case 1:
			itemIcon = (VeldaLin.Lineage.Controls.ItemIcon)target;
			break;
		case 2:
			itemName = (System.Windows.Controls.TextBlock)target;
			break;
		case 3:
			itemDescription = (System.Windows.Controls.TextBlock)target;
			break;
		case 4:
			startingBid = (System.Windows.Controls.TextBlock)target;
			break;
		case 5:
			startingTime = (System.Windows.Controls.TextBlock)target;
			break;
		case 6:
			((System.Windows.Controls.Button)target).Click += new RoutedEventHandler(btnClose_Click);
			break;
		default:
			_contentLoaded = true;
			break;
		}
	}
}
