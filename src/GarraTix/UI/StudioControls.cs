using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace GarraTix.UI;

/// <summary>
/// Surface-level primitives shared by every suite window. Each is an ordinary WPF
/// control restyled and re-labelled.
/// </summary>
internal static class StudioControls
{
    /// <summary>Styles a combo as a named, badged parameter selector.</summary>
    internal static void BadgeSelector(ComboBox control, string badge, string name)
    {
        control.Tag = badge;
        control.Height = 36;
        control.FontSize = 11;
        // The style is a resource reference, so it is resolved from the element's resources and
        // will follow a theme swap. A missing key leaves the default style in place.
        control.SetResourceReference(FrameworkElement.StyleProperty, "StudioBadgeCombo");
        AutomationProperties.SetName(control, name);
    }

    /// <summary>
    /// A named switch showing its title and, when given, a muted description beneath.
    /// The tooltip repeats the description, or the title when there is none.
    /// </summary>
    internal static CheckBox Switch(string title, string badge, string description = "")
    {
        StackPanel body = new();
        TextBlock heading = new() { Text = title, FontSize = 11, TextWrapping = TextWrapping.Wrap };
        heading.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
        body.Children.Add(heading);
        // An empty description adds no second line, and the tooltip then repeats the title.
        if (description.Length > 0)
        {
            TextBlock detail = new()
            {
                Text = description,
                FontSize = 10,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 3, 0, 0),
            };
            detail.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
            body.Children.Add(detail);
        }

        CheckBox c = new()
        {
            Content = body,
            Tag = badge,
            Margin = new Thickness(0, 0, 0, 6),
            MinHeight = 46,
            VerticalContentAlignment = VerticalAlignment.Center,
        };
        c.SetResourceReference(FrameworkElement.StyleProperty, "StudioRulePill");
        // Assistive technology reads only the title, never the description.
        AutomationProperties.SetName(c, title);
        c.ToolTip = description.Length > 0 ? description : title;
        return c;
    }

    /// <summary>
    /// Greys a group of controls by name while the condition is false, keeping their
    /// label column in step. Opacity rather than removal, so the layout stays visible
    /// and the screen does not reflow.
    /// </summary>
    internal static void Grey(Window window, Func<bool> enabled, params string[] names)
    {
        // Names that FindName cannot resolve, or that resolve to a non-FrameworkElement, are
        // dropped silently, so a misspelt name greys nothing and raises no error.
        List<FrameworkElement> targets = names.Select(n => window.FindName(n) as FrameworkElement).Where(t => t is not null).Select(t => t!).ToList();
        // With no targets left, no handlers are attached and the condition is never evaluated.
        if (targets.Count == 0)
        {
            return;
        }

        void refresh()
        {
            bool on = enabled();
            foreach (FrameworkElement element in targets)
            {
                element.IsEnabled = on;
                element.Opacity = on ? 1 : 0.45;
                // The sibling label to the left of each control, by the grid convention.
                TextBlock? label = FindLabel(element);
                if (label is not null)
                {
                    label.Opacity = on ? 1 : 0.45;
                }
            }
        }

        // The gate is re-evaluated whenever a check-box or selection changes anywhere
        // in the window.
        IEnumerable<UIElement> hosts = new UIElement?[] { window, window.Content as UIElement }.Where(h => h is not null).Distinct()!;
        foreach (UIElement host in hosts)
        {
            // Handlers are registered on the hosts rather than on each control, so controls added
            // to the window later still trigger a refresh, provided their events bubble to a host.
            host.AddHandler(System.Windows.Controls.Primitives.ToggleButton.CheckedEvent, new RoutedEventHandler((_, _) => refresh()));
            host.AddHandler(System.Windows.Controls.Primitives.ToggleButton.UncheckedEvent, new RoutedEventHandler((_, _) => refresh()));
            // A selection change raised inside any selector, including a list or tab control, also
            // re-evaluates the condition.
            host.AddHandler(System.Windows.Controls.Primitives.Selector.SelectionChangedEvent, new SelectionChangedEventHandler((_, _) => refresh()));
        }
        // This first call applies the starting state, before any user change has raised an event.
        refresh();
    }

    /// <summary>
    /// A numbered page group — a square step badge, a title, and the group's content —
    /// the studio's recurring unit. When the content holds visible switches, a live
    /// "n/m on" readout in the title bar is recomputed on every toggle. The switches are
    /// discovered by walking the content's tree, so a card cannot drift out of step
    /// with its own children.
    /// </summary>
    internal static Border Card(string number, string title, UIElement content)
    {
        StackPanel stack = new();
        Grid head = new() { Margin = new Thickness(0, 0, 0, 12) };
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(36) });
        head.ColumnDefinitions.Add(new ColumnDefinition());
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Border badge = new()
        {
            Child = new TextBlock { Text = number, FontSize = 11, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
        };
        badge.SetResourceReference(FrameworkElement.StyleProperty, "StudioNumberBadge");
        ((TextBlock)badge.Child).SetResourceReference(TextBlock.ForegroundProperty, "AccentBlueBrush");
        head.Children.Add(badge);
        TextBlock titleText = new() { Text = title, FontSize = 15, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
        titleText.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
        Grid.SetColumn(titleText, 1);
        head.Children.Add(titleText);

        // Only switches that are Visible while the card is being built are counted. A switch shown
        // or hidden later keeps the total as it was, and a switch added later is never counted.
        CheckBox[] switches = Descendants(content).OfType<CheckBox>().Where(s => s.Visibility == Visibility.Visible).ToArray();
        // Without visible switches the card has no readout and an empty third column.
        if (switches.Length > 0)
        {
            TextBlock tally = new() { FontSize = 10 };
            tally.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
            Border pill = new()
            {
                Child = tally,
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(9, 3, 9, 3),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 0, 0),
            };
            pill.SetResourceReference(Border.BackgroundProperty, "FieldBrush");
            Grid.SetColumn(pill, 2);
            head.Children.Add(pill);
            // A null (indeterminate) state is counted as off. For example, three switches with one
            // checked read "1/3 on".
            void tallyRefresh() => tally.Text = $"{switches.Count(s => s.IsChecked == true)}/{switches.Length} on";
            foreach (CheckBox s in switches)
            {
                // The count is kept current by subscribing to each switch directly, so unrelated
                // toggles elsewhere in the window do not refresh it.
                s.Checked += (_, _) => tallyRefresh();
                s.Unchecked += (_, _) => tallyRefresh();
            }
            // This first call fills in the readout before any switch changes.
            tallyRefresh();
        }

        stack.Children.Add(head);
        stack.Children.Add(content);
        Border card = new()
        {
            Child = stack,
            Margin = new Thickness(0, 0, 0, 12),
        };
        card.SetResourceReference(FrameworkElement.StyleProperty, "StudioNumberedCard");
        // The accessible name joins the number and the title with a space, for example "2 Output".
        AutomationProperties.SetName(card, number + " " + title);
        return card;
    }

    /// <summary>The element's own subtree, root first.</summary>
    private static IEnumerable<DependencyObject> Descendants(DependencyObject element)
    {
        yield return element;
        // The walk follows only Panel children and Decorator children. Content inside a
        // ContentControl, an ItemsControl or a template is not visited, so a switch nested inside
        // another control's content is not counted.
        if (element is Panel panel)
        {
            foreach (UIElement child in panel.Children)
            {
                foreach (DependencyObject d in Descendants(child))
                {
                    yield return d;
                }
            }
        }
        else if (element is Decorator decorator && decorator.Child is not null)
        {
            foreach (DependencyObject d in Descendants(decorator.Child))
            {
                yield return d;
            }
        }
    }

    /// <summary>
    /// The label is the element immediately before the target in its parent panel's children. When
    /// the target is the first child or its parent is not a Panel, the result is null.
    /// </summary>
    internal static TextBlock? FindLabel(FrameworkElement target)
    {
        if (target.Parent is Panel panel)
        {
            int at = panel.Children.IndexOf(target);
            if (at > 0 && panel.Children[at - 1] is TextBlock label)
            {
                return label;
            }
        }

        return null;
    }
}
