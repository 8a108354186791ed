/*
 * Splits the left command strip between the visible strip and a chevron drawer as the caption
 * group's width or the edit mode's command visibility changes. InitialiseToolbarOverflow records
 * the strip's children once in their designed order. After that, size and visibility changes queue
 * a single dispatcher pass. The pass measures widths, picks the overflowing commands, compares a
 * per-command signature with the previous pass, and only rebuilds both panels when it differs.
 * _toolbarModeVisible holds the visibility the edit mode wants, because the rebuild itself
 * rewrites Visibility; the suppress flag stops those writes from being recorded as mode changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Point = Windows.Foundation.Point;
using Rect = Windows.Foundation.Rect;

namespace Dorroren.WinUI;

public sealed partial class MainWindow
{
    private const double FallbackSeparatorWidth = 12;
    private const double FallbackZoomWidth = 96;
    private bool _toolbarOverflowReady;
    private bool _toolbarOverflowSuppress;
    private bool _toolbarRefreshQueued;

    /// <summary>
    /// Keep the editor's command caption readable at narrow widths by moving overflowing
    /// commands into the chevron (caption drawer).
    /// </summary>
    private void InitialiseToolbarOverflow()
    {
        // Runs while the strip still holds every child in its designed order; that order becomes
        // the canonical list every later rebuild restores, because rebuilds clear and refill the
        // strip.
        foreach (FrameworkElement child in LeftCommandStrip.Children)
        {
            // Separators join the canonical list so rebuilds can reinsert them, but they are
            // skipped from the command list, the signature and visibility tracking.
            _toolbarCanonical.Add(child);
            if (child is AppBarSeparator) continue;
            _toolbarCommands.Add(child);
            // Seeds the mode's intended visibility from the initial XAML state.
            _toolbarModeVisible[child] = child.Visibility == Visibility.Visible;
            child.RegisterPropertyChangedCallback(
                UIElement.VisibilityProperty, OnToolbarCommandVisibilityChanged);
            // A drawer command needn't wait for the next relayout to dismiss the drawer.
            if (child is ButtonBase cb) cb.Click += OnDrawerCommandClick;
        }
        LeftGroup.SizeChanged += OnLeftGroupSizeChanged;
        // The ready flag is set before queueing, because QueueToolbarOverflowRefresh and
        // RefreshToolbarOverflow both return early while it is false.
        _toolbarOverflowReady = true;
        QueueToolbarOverflowRefresh();
    }

    /// <summary>
    /// Clip the caption group to its own bounds so its content can't paint outside it.
    /// </summary>
    private void OnLeftGroupSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // A new clip rectangle is built on every resize so it always matches the current
        // ActualWidth and ActualHeight.
        LeftGroup.Clip = new Microsoft.UI.Xaml.Media.RectangleGeometry
        {
            Rect = new Rect(0, 0, LeftGroup.ActualWidth, LeftGroup.ActualHeight)
        };
        QueueToolbarOverflowRefresh();
    }

    private void OnToolbarCommandVisibilityChanged(DependencyObject sender, DependencyProperty dp)
    {
        // RebuildStripAndDrawer sets Visibility on every command; without this guard those writes
        // would overwrite the mode's intended visibility and queue another pass.
        if (_toolbarOverflowSuppress) return;
        if (sender is FrameworkElement fe)
            _toolbarModeVisible[fe] = fe.Visibility == Visibility.Visible;
        QueueToolbarOverflowRefresh();
    }

    /// <summary>
    /// Commands moved into the drawer need the same implicit popover dismissal as native
    /// overflow.
    /// </summary>
    private void OnDrawerCommandClick(object sender, RoutedEventArgs e)
    {
        // Only a click from a button currently parented in the drawer closes the flyout; clicks on
        // in-strip buttons leave it alone.
        if (sender is FrameworkElement fe && fe.Parent == OverflowPanel)
            OverflowButton.Flyout?.Hide();
    }

    private void QueueToolbarOverflowRefresh()
    {
        // Coalesces bursts of size and visibility changes into one queued pass.
        if (!_toolbarOverflowReady || _toolbarRefreshQueued) return;
        _toolbarRefreshQueued = true;
        DispatcherQueue.TryEnqueue(() =>
        {
            // Cleared before the refresh runs so a change raised during the refresh can queue a
            // fresh pass.
            _toolbarRefreshQueued = false;
            RefreshToolbarOverflow();
        });
    }

    /// <summary>
    /// Rebuild partition from the cached measured widths: the leading prefix of commands that
    /// fits stays in the strip, the rest go into the chevron drawer.
    /// </summary>
    private void RefreshToolbarOverflow()
    {
        // Before the first layout the width is zero and nothing can be partitioned.
        if (!_toolbarOverflowReady || LeftGroup.ActualWidth <= 0) return;
        CacheStripWidths();
        // Example: a group 400 wide gives 384; if anything overflows, a measured 48-wide chevron
        // leaves 336 for the second pass, which may push more commands into the drawer.
        double available = LeftGroup.ActualWidth - 16;
        var overflow = ComputeOverflow(available);
        // Wider states reserve the chevron; re-pack against the budget it actually leaves.
        if (overflow.Count > 0)
            overflow = ComputeOverflow(available - WidthOf(OverflowButton, 48));
        // An unchanged partition skips the rebuild entirely, so the panels are not torn down on
        // every resize.
        if (!LayoutChanged(overflow)) return;
        RebuildStripAndDrawer(overflow);
    }

    /// <summary>
    /// Remember each rendered command's width before it can leave the strip, so later
    /// placements don't depend on layout timing. Zero (never measured, or currently hidden)
    /// means unknown: skip it rather than caching a bogus width.
    /// </summary>
    private void CacheStripWidths()
    {
        // Only children currently in the strip are measured, so drawer rows keep the width they
        // had in the strip rather than their wider row width.
        foreach (FrameworkElement child in LeftCommandStrip.Children)
            if (child.ActualWidth > 0) _toolbarWidth[child] = child.ActualWidth;
    }

    /// <summary>Width of an element, falling back to its estimate until it has been measured.</summary>
    private double WidthOf(FrameworkElement fe, double fallback)
        => _toolbarWidth.TryGetValue(fe, out var w) && w > 0
            ? w
            : (fe.ActualWidth > 0 && fe.Parent != OverflowPanel ? _toolbarWidth[fe] = fe.ActualWidth : fallback);

    /// <summary>In-strip width of a command: measured if available, estimated otherwise.</summary>
    private double CommandWidth(FrameworkElement c) => WidthOf(c,
        c is DropDownButton ? FallbackZoomWidth : 48);

    /// <summary>
    /// Only these can live in the drawer rendered as full-width flyout rows; anything else
    /// (Zoom's custom DropDownButton) keeps its strip slot.
    /// </summary>
    private static bool CanOverflow(FrameworkElement c)
        => c is AppBarButton or AppBarToggleButton;

    /// <summary>Visibility as the current edit mode intends; falls back to the live state.</summary>
    private bool IsModeVisible(FrameworkElement c)
        => !_toolbarModeVisible.TryGetValue(c, out var v) ? c.Visibility == Visibility.Visible : v;

    /// <summary>
    /// Walk the canonical items keeping commands greedily until the first one that doesn't
    /// fit; every overflowable command from there on goes into the drawer.
    /// </summary>
    private HashSet<FrameworkElement> ComputeOverflow(double budget)
    {
        // Separator width is held as pending and only charged to the next command that stays, so a
        // separator never costs width on its own.
        var overflow = new HashSet<FrameworkElement>();
        double used = 0;
        bool anyKept = false;
        bool filling = false;
        bool pendingSep = false;
        double pendingSepW = 0;
        foreach (var item in _toolbarCanonical)
        {
            if (item is AppBarSeparator sep)
            {
                // A separator counts only once something has been kept and packing hasn't stopped,
                // which drops leading separators and any after the cut.
                if (!filling && anyKept)
                {
                    pendingSep = true;
                    pendingSepW = WidthOf(sep, FallbackSeparatorWidth);
                }
                continue;
            }
            // Hidden by edit mode: ignore entirely.
            if (!IsModeVisible(item)) continue;
            // Once packing has stopped, every remaining overflowable command goes to the drawer
            // even if it would fit.
            if (filling && CanOverflow(item))
            {
                overflow.Add(item);
                continue;
            }
            double w = CommandWidth(item) + (pendingSep ? pendingSepW : 0);
            // Reads as (not filling and fits) or not overflowable, so a command that can't
            // overflow always stays and adds its width, even past the budget. Example: budget 100
            // with A 48, separator 8, B 48 keeps A (used 48), then B costs 56, 104 exceeds 100,
            // and B starts the drawer.
            if (!filling && used + w <= budget || !CanOverflow(item))
            {
                used += w;
                anyKept = true;
                pendingSep = false;
            }
            else
            {
                filling = true;
                overflow.Add(item);
            }
        }
        return overflow;
    }

    /// <summary>Skip the whole muckabout when nothing changed since the last pass.</summary>
    private bool LayoutChanged(HashSet<FrameworkElement> overflow)
    {
        // One letter per command in _toolbarCommands order: h hidden by mode, o in the drawer, s
        // in the strip.
        var sb = new System.Text.StringBuilder(_toolbarCommands.Count);
        foreach (var c in _toolbarCommands)
            sb.Append(!IsModeVisible(c) ? 'h' : overflow.Contains(c) ? 'o' : 's');
        var sig = sb.ToString();
        // The stored signature starts out never matching, so the first pass always rebuilds.
        if (sig == _toolbarLayoutSignature) return false;
        _toolbarLayoutSignature = sig;
        return true;
    }

    /// <summary>The actual partition rebuild; suppressed so its own mutations don't requeue a pass.</summary>
    private void RebuildStripAndDrawer(HashSet<FrameworkElement> overflow)
    {
        // Clearing and re-adding children fires the visibility callbacks; the flag is reset in
        // finally so an exception can't leave tracking switched off.
        _toolbarOverflowSuppress = true;
        try
        {
            LeftCommandStrip.Children.Clear();
            OverflowPanel.Children.Clear();
            bool firstKept = false;
            AppBarSeparator? pendingSep = null;
            foreach (var child in _toolbarCanonical)
            {
                if (child is AppBarSeparator sep)
                {
                    // A later separator replaces an earlier pending one, so runs of separators
                    // collapse to one, and a separator is only added when a kept command follows
                    // it.
                    pendingSep = firstKept ? sep : null;
                    continue;
                }
                if (!IsModeVisible(child))
                {
                    // Mode-hidden commands are added to neither panel and stay collapsed with
                    // compact labels.
                    SetDrawerLabel(child, false);
                    child.Visibility = Visibility.Collapsed;
                    continue;
                }
                if (overflow.Contains(child))
                {
                    SetDrawerLabel(child, true);
                    // Forced visible because an earlier pass may have collapsed it.
                    child.Visibility = Visibility.Visible;
                    OverflowPanel.Children.Add(child);
                    continue;
                }

                if (pendingSep != null)
                {
                    LeftCommandStrip.Children.Add(pendingSep);
                    pendingSep = null;
                }
                SetDrawerLabel(child, false);
                child.Visibility = Visibility.Visible;
                LeftCommandStrip.Children.Add(child);
                firstKept = true;
            }
            // The chevron shows only when the drawer has at least one command.
            OverflowButton.Visibility = overflow.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        finally
        {
            _toolbarOverflowSuppress = false;
        }
    }

    /// <summary>Caption-drawer rows show the full label; the in-strip cells keep the compact stack.</summary>
    private static void SetDrawerLabel(FrameworkElement c, bool inDrawer)
    {
        // Only AppBarButton and AppBarToggleButton expose LabelPosition; other controls are left
        // unchanged.
        var label = inDrawer ? CommandBarLabelPosition.Default : CommandBarLabelPosition.Collapsed;
        if (c is AppBarButton ab) ab.LabelPosition = label;
        else if (c is AppBarToggleButton at) at.LabelPosition = label;
    }
}
