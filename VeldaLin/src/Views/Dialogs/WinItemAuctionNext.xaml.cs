/*
 * Window that shows the next item up for auction: SetInfo fills the icon, name, description,
 * starting bid and start time from an ItemAuctionInfo, and the button closes it.
 */
using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Markup;
using VeldaLin.Events;

namespace VeldaLin.Views.Dialogs;

public partial class WinItemAuctionNext : Window
{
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
		// A start of 0 means no auction is scheduled; otherwise the Unix seconds are shown in
		// local time.
		startingTime.Text = ((info.NextStartSeconds == 0L) ? "Not scheduled" : DateTimeOffset.FromUnixTimeSeconds(info.NextStartSeconds).LocalDateTime.ToString("yyyy/MM/dd HH:mm", CultureInfo.InvariantCulture));
	}

	private void btnClose_Click(object sender, RoutedEventArgs e)
	{
		Close();
	}
}
