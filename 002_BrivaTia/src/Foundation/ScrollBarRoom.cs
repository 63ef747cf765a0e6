using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace BrivaTia.Foundation
{
/// <summary>
/// Gives every scroll bar room of its own.
/// Where a scroll viewer's template lays a scroll bar over the
/// ScrollContentPresenter rather than beside it, the bar covers whatever the
/// view is scrolled to. The measured scroll bar widths are added to the
/// content's margin instead.
/// </summary>
internal static class ScrollBarRoom
{
	/// <summary>
	/// Room in device-independent units added around elements brought into view and around list box
	/// items.
	/// </summary>
	internal const double Edge = 4;

	/// <summary>
	/// Remembers the margin a template had before any room was added to it,
	/// since the result changes the margin being read.
	/// </summary>
	static readonly DependencyProperty TemplateMarginProperty =
		DependencyProperty.RegisterAttached("TemplateMargin", typeof(Thickness?),
			typeof(ScrollBarRoom));

	/// <summary>
	/// Per thread, since BringIntoView below raises the same event again on this thread and would
	/// otherwise loop.
	/// </summary>
	[ThreadStatic] static bool t_bringing;
	static int s_registered;

	//	--------------------------------------------------------------------	//

	[ModuleInitializer]
	internal static void Register()
	{
		//	The class handlers are registered once only.
		if (Interlocked.Exchange(ref s_registered, 1) == 1) return;

		EventManager.RegisterClassHandler(
			typeof(ScrollViewer), ScrollViewer.ScrollChangedEvent,
			new ScrollChangedEventHandler((sender, e) =>
		{
			// ScrollChanged bubbles, so a nested viewer's event is ignored here and handled by
			// that viewer alone.
			if (sender is ScrollViewer viewer &&
				e.OriginalSource == viewer)
				Update(viewer);
		}));

		//	An element asking to come into view as a whole is asked for again
		//	with a little room around it, so it does not end up flush against
		//	the viewer's edge.
		EventManager.RegisterClassHandler(
			typeof(FrameworkElement), FrameworkElement.RequestBringIntoViewEvent,
			new RequestBringIntoViewEventHandler((sender, e) =>
		{
			// Only requests for the whole element are widened; requests with a rectangle, for a
			// descendant, or from an element not yet laid out pass through unchanged.
			if (t_bringing ||
				sender is not FrameworkElement element ||
				e.OriginalSource != element ||
				e.TargetObject != element ||
				!e.TargetRect.IsEmpty ||
				element.ActualWidth <= 0 || element.ActualHeight <= 0)
				return;

			e.Handled = true;
			t_bringing = true;
			try
			{
				// A 100 by 20 element is asked for as the rectangle from (-4, -4), 108 by 28.
				element.BringIntoView(
					new Rect(-Edge, -Edge,
						element.ActualWidth + Edge * 2,
						element.ActualHeight + Edge * 2));
			}
			finally { t_bringing = false; }
		}));
	}

	/// <summary>
	/// Adds the room the viewer's shown scroll bars take to its content's
	/// margin. Called whenever the viewer's scroll state changes.
	/// </summary>
	internal static void Update(ScrollViewer viewer)
	{
		// Before the first layout ActualWidth is 0, so the desired size stands in.
		static double BarThickness(double actual, double desired)
			=> actual > 0 ? actual : desired;

		if (viewer.Template?.FindName("PART_ScrollContentPresenter", viewer)
			is not FrameworkElement presenter)
			return;

		//	A list box's items get room of their own around them, unless
		//	their presenter already has a margin.
		if (viewer.TemplatedParent is ListBox &&
			VisualTreeHelper.GetChildrenCount(presenter) > 0 &&
			VisualTreeHelper.GetChild(presenter, 0) is ItemsPresenter items &&
			items.Margin == new Thickness())
			items.Margin = new Thickness(Edge);

		var vertical = viewer.Template?.FindName(
			"PART_VerticalScrollBar", viewer) as FrameworkElement;
		var horizontal = viewer.Template?.FindName(
			"PART_HorizontalScrollBar", viewer) as FrameworkElement;

		//	Only a bar that is shown and lies over the content takes room.
		double roomRight = viewer.ComputedVerticalScrollBarVisibility ==
				Visibility.Visible && vertical is not null &&
				Covers(vertical, presenter, columns: true)
			? BarThickness(vertical.ActualWidth, vertical.DesiredSize.Width)
			: 0;
		double roomBottom = viewer.ComputedHorizontalScrollBarVisibility ==
				Visibility.Visible && horizontal is not null &&
				Covers(horizontal, presenter, columns: false)
			? BarThickness(horizontal.ActualHeight, horizontal.DesiredSize.Height)
			: 0;

		var baseMargin = (Thickness?)presenter.GetValue(TemplateMarginProperty);
		if (baseMargin is null)
		{
			// A presenter that never needed room is left without the attached value.
			if (roomRight == 0 && roomBottom == 0) return;
			baseMargin = presenter.Margin;
			// Stored once, so later calls add room to the template's margin and not to a margin
			// already widened.
			presenter.SetValue(TemplateMarginProperty, baseMargin);
		}

		// A right margin of 2 with a 17 wide vertical bar gives 19.
		var margin = new Thickness(
			baseMargin.Value.Left, baseMargin.Value.Top,
			baseMargin.Value.Right + roomRight,
			baseMargin.Value.Bottom + roomBottom);
		// Assigned only when different, since setting the margin relays out and raises
		// ScrollChanged again.
		if (presenter.Margin != margin) presenter.Margin = margin;
	}

	/// <summary>
	/// Whether a scroll bar lies in the grid column or row that holds the
	/// content, and so covers it.
	/// </summary>
	static bool Covers(FrameworkElement bar, FrameworkElement presenter,
		bool columns)
	{
		// A bar not placed directly in a grid is taken not to cover the content.
		if (VisualTreeHelper.GetParent(bar) is not Grid grid) return false;

		DependencyObject? child = presenter;
		// Climbs from the presenter to its ancestor that is a direct child of the bar's grid.
		while (child is not null && VisualTreeHelper.GetParent(child) != grid)
			child = VisualTreeHelper.GetParent(child);

		if (child is not UIElement element) return false;

		int offset = columns
			? Grid.GetColumn(element) : Grid.GetRow(element);
		int span = columns
			? Grid.GetColumnSpan(element) : Grid.GetRowSpan(element);
		int position = columns
			? Grid.GetColumn(bar) : Grid.GetRow(bar);

		// A bar in column 1 covers content at column 0 with span 2, but not content with span 1.
		return position >= offset && position < offset + span;
	}
}
}
