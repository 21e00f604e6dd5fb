using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Media3D;
using Newtonsoft.Json.Linq;
using CyleNia.ZenbeLio;
using CyleNia.TIProGUI.IdeaSurfV2;
using CyleNia.TIProGUI.TopListV2;

namespace CyleNia.TIProGUI.AlertV2;

/// <summary>
/// The alert window's list of ideas, shown as a grid, a treemap, a scatter
/// plot or cards.
/// </summary>
public partial class AlertWindowV2View : UserControl
{
	/// <summary>
	/// The row that a press landed on, or null when it landed on a button, a
	/// scroll bar, a column header or a remove control.
	/// </summary>
	private static DataGridRow RowUnder(DependencyObject at)
	{
		while (at != null)
		{
			if (at is DataGridRow row)
			{
				return row;
			}
			// Controls that take their own presses stop the climb, so a click on them never counts
			// as a click on the row behind.
			if (at is ButtonBase || at is ScrollBar || at is Thumb || at is DataGridColumnHeader)
			{
				return null;
			}
			if (at is FrameworkElement element && element.Tag as string == "remove")
			{
				return null;
			}
			// Visual and 3D elements are walked by the visual tree; content elements such as text
			// runs have no visual parent, so they climb by the logical tree instead.
			at = (at is Visual || at is Visual3D)
				? VisualTreeHelper.GetParent(at)
				: LogicalTreeHelper.GetParent(at);
		}
		return null;
	}

	/// <summary>
	/// The Treemap's size order, built by <see cref="TreemapSurfOrder"/> from
	/// this pane's own rows and its own Treemap sizing options, or the
	/// scatter's order while the scatter is on show.
	/// </summary>
	public IReadOnlyList<AlertRowV2> TreemapRowsBySize()
	{
		if (ScatterShown)
		{
			return ScatterRowsBySize();
		}
		return TreemapSurfOrder.BySize(
			TreemapSizing.Entries(_rows, _columns, _treemapSizeBy,
				_treemapColorBy, _serverStrongestIsHigh), treemap.Tiles);
	}

	/// <summary>
	/// Marks the surfed row on the list, the treemap and the scatter, so the
	/// card's keyboard cursor shows wherever it is.
	/// </summary>
	public void MarkSurfed(AlertRowV2 row)
	{
		AlertRowV2 was = _surfed;
		// A row no longer in this pane's rows is not kept as surfed, so a stale row is never
		// marked or scrolled to.
		_surfed = (row != null && _rows.Contains(row)) ? row : null;
		// The old row is cleared only when it differs, so marking the same row twice leaves it
		// marked.
		if ((was != null) && (was != _surfed))
		{
			was.Surfed = false;
		}
		if (_surfed != null)
		{
			_surfed.Surfed = true;
		}
		treemap.Surfed = _surfed;
		scatter.Surfed = _surfed;
		// Bring the surfed row into view on the list pane.
		if (_surfed != null)
		{
			grid.ScrollIntoView(_surfed);
		}
	}

	/// <summary>
	/// Shows the rail's Surf button only while a surf card is on hand, so it
	/// never offers a card that was turned off.
	/// </summary>
	public void UpdateRailSurf()
	{
		bool k = false;
		// Any failure while looking up the card just leaves the button collapsed.
		try
		{
			k = SurfWindowCard.SourceOf(this, null) != null;
		}
		catch (System.Exception)
		{
		}
		ShowListRailItem(btnRailSurf, (k ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed));
	}

	/// <summary>
	/// Turns the surf card on, or brings it back after you turned it off, as if
	/// you had chosen the list. It opens in this very pane, to behave as one.
	/// </summary>
	private void OpenSurfCard()
	{
		try
		{
			// A failure to open is swallowed, leaving the pane as it was.
			SurfWindowCard.Open(contentArea, this, null);
		}
		catch (System.Exception)
		{
		}
	}
}
