/*
 * Builds WPF elements in code for the dashboard screens. Colours and styles are applied with
 * SetResourceReference to named resource keys such as "TextBrush" or kind + "SoftBrush", so
 * elements follow later changes to those resources. Larger pieces like tiles, tables and alerts
 * are composed from the Text and Surface builders. A set of helpers also turns licence and price
 * fields into display labels and status pills.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace ObneMex;

/// <summary>tiny builders for the dashboard screens.</summary>
internal static class Ui
{
    /// <summary>
    /// Product ids that have a bundled PNG under Assets/products; any other id gets a generated
    /// initials badge in Mark.
    /// </summary>
    private static readonly HashSet<string> ProductIcons = new() { "rebar-suite", "site-desk" };

    /// <summary>
    /// The brush argument is a resource key, not a colour, and text always wraps.
    /// </summary>
    internal static TextBlock Text(string text, double size = 12, string brush = "TextBrush",
        FontWeight? weight = null, Thickness? margin = null) => new TextBlock()
    {
        Text = text, FontSize = size, FontWeight = weight ?? FontWeights.Normal,
        Margin = margin ?? new Thickness(0), TextWrapping = TextWrapping.Wrap,
    }.Tap(t => t.SetResourceReference(TextBlock.ForegroundProperty, brush));

    internal static TextBlock Caption(string text) =>
        Text(text.ToUpperInvariant(), 10, "MutedBrush", FontWeights.SemiBold, new Thickness(0, 12, 0, 6));

    /// <summary>
    /// The style is looked up by resource key, and the button text doubles as its automation name
    /// for screen readers.
    /// </summary>
    internal static Button Button(string text, string name, string style = "ActionButton") => new Button
    { Content = text, Name = name, MinWidth = 96 }.Tap(b =>
    {
        b.SetResourceReference(FrameworkElement.StyleProperty, style);
        AutomationProperties.SetName(b, text);
    });

    /// <summary>
    /// Overwrites the margin of each FrameworkElement with a 10-unit right gap and an 8-unit bottom
    /// gap, so any margin the caller set is lost.
    /// </summary>
    internal static WrapPanel Buttons(params UIElement[] items)
    {
        var wrap = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
        foreach (var item in items)
        {
            if (item is FrameworkElement f) f.Margin = new Thickness(0, 0, 10, 8);
            wrap.Children.Add(item);
        }
        return wrap;
    }

    internal static Border Surface(UIElement child, Thickness? padding = null, double radius = 16) => new Border()
    {
        Child = child, CornerRadius = new CornerRadius(radius), Padding = padding ?? new Thickness(16),
        BorderThickness = new Thickness(1),
    }.Tap(b => { b.SetResourceReference(Border.BackgroundProperty, "CardBrush"); b.SetResourceReference(Border.BorderBrushProperty, "BorderBrush"); });

    /// <summary>
    /// The stripe's -16 left margin cancels the tile's 16 left padding so the accent sits on the
    /// card edge, and ClipToBounds trims its -4 overhang at top and bottom; an empty note adds no
    /// line.
    /// </summary>
    internal static Border Tile(string label, string value, string note, string accent, string name)
    {
        var body = new StackPanel();
        body.Children.Add(Text(label.ToUpperInvariant(), 10, "MutedBrush", FontWeights.SemiBold));
        var v = Text(value, 26, "TextBrush", FontWeights.Bold, new Thickness(0, 4, 0, 0));
        v.Name = name;
        body.Children.Add(v);
        if (note.Length > 0) body.Children.Add(Text(note, 11, "MutedBrush", null, new Thickness(0, 2, 0, 0)));
        var grid = new Grid();
        var stripe = new Border { Width = 4, HorizontalAlignment = HorizontalAlignment.Left,
            CornerRadius = new CornerRadius(2), Margin = new Thickness(-16, -4, 0, -4) };
        stripe.SetResourceReference(Border.BackgroundProperty, accent);
        grid.Children.Add(stripe);
        grid.Children.Add(body);
        var tile = Surface(grid, new Thickness(16, 14, 16, 14));
        tile.ClipToBounds = true;
        AutomationProperties.SetName(tile, label + " " + value);
        return tile;
    }

    /// <summary>
    /// Kind picks a resource pair by name, so "Bad" uses BadBrush on BadSoftBrush; "Neutral"
    /// instead uses MutedBrush on FieldBrush.
    /// </summary>
    internal static Border Pill(string text, string kind)
    {
        var label = new TextBlock { Text = text, FontSize = 11, FontWeight = FontWeights.SemiBold };
        var pill = new Border
        {
            Child = label, CornerRadius = new CornerRadius(11), Padding = new Thickness(10, 3, 10, 3),
            VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Left,
        };
        if (kind == "Neutral")
        {
            label.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
            pill.SetResourceReference(Border.BackgroundProperty, "FieldBrush");
        }
        else
        {
            label.SetResourceReference(TextBlock.ForegroundProperty, kind + "Brush");
            pill.SetResourceReference(Border.BackgroundProperty, kind + "SoftBrush");
        }
        return pill;
    }

    /// <summary>
    /// Two columns, a fixed 140-unit label column and a value column taking the rest; each value's
    /// automation name is its label.
    /// </summary>
    internal static Grid Rows(params (string Label, string Value)[] rows)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(140) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        for (int i = 0; i < rows.Length; i++)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var label = Text(rows[i].Label, 12, "MutedBrush", null, new Thickness(0, 4, 0, 4));
            var value = Text(rows[i].Value, 12, "TextBrush", FontWeights.SemiBold, new Thickness(0, 4, 0, 4));
            AutomationProperties.SetName(value, rows[i].Label);
            Grid.SetRow(label, i); Grid.SetRow(value, i); Grid.SetColumn(value, 1);
            grid.Children.Add(label); grid.Children.Add(value);
        }
        return grid;
    }

    /// <summary>
    /// Row 0 is the header, with a FieldBrush band spanning every column. Each data row gets its
    /// own grid row and a top rule across all columns. When the rows sequence yields nothing, the
    /// empty message is shown under the header.
    /// </summary>
    internal static Border Table(string[] headers, GridLength[] widths,
        IEnumerable<object[]> rows, string empty)
    {
        var grid = new Grid();
        foreach (var width in widths) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = width });
        int line = 0;
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var head = new Border { Padding = new Thickness(0) };
        head.SetResourceReference(Border.BackgroundProperty, "FieldBrush");
        Grid.SetColumnSpan(head, widths.Length); Place(head, 0, 0);
        for (int h = 0; h < headers.Length; h++)
            Place(Text(headers[h].ToUpperInvariant(), 10, "MutedBrush", FontWeights.SemiBold, new Thickness(14, 10, 8, 10)), 0, h);
        foreach (var row in rows)
        {
            line++;
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var rule = new Border { BorderThickness = new Thickness(0, 1, 0, 0) };
            rule.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");
            Grid.SetColumnSpan(rule, widths.Length); Place(rule, line, 0);
            for (int c = 0; c < row.Length; c++)
            {
                // Cells may be ready-made elements, used as they are; null gives an empty
                // TextBlock; anything else is shown through ToString.
                UIElement cell = row[c] is UIElement element ? element
                    : row[c] is null ? new TextBlock()
                    : Text(row[c].ToString() ?? "", brush: "TextBrush");
                if (cell is FrameworkElement fe)
                {
                    fe.Margin = new Thickness(14, 10, 8, 10);
                    fe.VerticalAlignment = VerticalAlignment.Center;
                }
                Place(cell, line, c);
            }
        }
        var stack = new StackPanel();
        stack.Children.Add(grid);
        // Line counts the data rows added, so zero means the sequence was empty.
        if (line == 0) stack.Children.Add(Text(empty, 12, "MutedBrush", null, new Thickness(14, 12, 14, 14)));
        var surface = Surface(stack, new Thickness(0), 14);
        surface.ClipToBounds = true;
        return surface;

        void Place(UIElement e, int row, int column)
        {
            Grid.SetRow(e, row);
            Grid.SetColumn(e, column);
            grid.Children.Add(e);
        }
    }

    /// <summary>
    /// The action is added before the message because a DockPanel stretches its last child, so the
    /// message fills the space left of the right-docked button; the 4-unit left border draws the
    /// kind's accent.
    /// </summary>
    internal static Border Alert(string text, string kind, Button? action = null)
    {
        var panel = new DockPanel();
        if (action is not null)
        {
            DockPanel.SetDock(action, Dock.Right);
            action.Margin = new Thickness(12, 0, 0, 0);
            panel.Children.Add(action);
        }
        var message = Text(text);
        message.VerticalAlignment = VerticalAlignment.Center;
        panel.Children.Add(message);
        var grid = new Grid();
        grid.Children.Add(panel);
        var banner = new Border
        {
            Child = grid, CornerRadius = new CornerRadius(12),
            Padding = new Thickness(16, 10, 12, 10), Margin = new Thickness(0, 0, 0, 10),
            BorderThickness = new Thickness(4, 0, 0, 0),
        };
        banner.SetResourceReference(Border.BackgroundProperty, kind + "SoftBrush");
        banner.SetResourceReference(Border.BorderBrushProperty, kind + "Brush");
        return banner;
    }

    internal static Border Divider(double top = 14, double bottom = 14)
    {
        var rule = new Border { Height = 1, Margin = new Thickness(0, top, 0, bottom) };
        rule.SetResourceReference(Border.BackgroundProperty, "BorderBrush");
        return rule;
    }

    /// <summary>
    /// Known ids get their PNG icon, named for accessibility. Other ids get a rounded square with
    /// initials on a gradient picked from a five-pair palette by hashing the id, so the same id
    /// always gets the same colours.
    /// </summary>
    internal static Border Mark(string name, string id, double size = 48)
    {
        if (ProductIcons.Contains(id))
        {
            var image = new Image
            {
                Source = new System.Windows.Media.Imaging.BitmapImage(
                    new Uri($"pack://application:,,,/ObneMex;component/Assets/products/{id}.png")),
                Width = size, Height = size,
                Stretch = Stretch.Uniform,
            };
            RenderOptions.SetBitmapScalingMode(image,
                BitmapScalingMode.HighQuality);
            AutomationProperties.SetName(image, name);
            return new Border { Width = size, Height = size, Child = image };
        }

        string[][] palette =
        [
            new[] { "#F37B44", "#C9562A" },
            new[] { "#185959", "#2E8A85" },
            new[] { "#0F4C4C", "#1F6B6B" },
            new[] { "#E2622C", "#B5531F" },
            new[] { "#0D2B2B", "#185959" },
        ];
        // The hash starts at 7 and computes h * 31 + c per character; for "ab", 7*31+97 = 314,
        // then 314*31+98 = 9832, and 9832 % 5 = 2 picks the third pair.
        var colours = palette[Math.Abs(id.Aggregate(7, (h, c) => h * 31 + c)) % palette.Length];
        // Brand word removed, then the first letters of up to two words; "VELTERIO Site Desk"
        // gives "SD".
        string initials = string.Concat(name.Replace("VELTERIO", "").Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Take(2).Select(w => char.ToUpperInvariant(w[0])));
        // Falls back to "N" when the name yields no initials; the glyph is 36% of the badge size
        // and the corners 26%.
        var glyph = new TextBlock
        {
            Text = initials.Length > 0 ? initials : "N",
            Foreground = Brushes.White, FontWeight = FontWeights.Bold, FontSize = size * 0.36,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        };
        return new Border
        {
            Child = glyph, Width = size, Height = size, CornerRadius = new CornerRadius(size * 0.26),
            Background = new LinearGradientBrush((Color)ColorConverter.ConvertFromString(colours[0]),
                (Color)ColorConverter.ConvertFromString(colours[1]), 45),
        };
    }

    /// <summary>
    /// Amount is in hundredths, so 150000 shows as "1,500" and 1999 as "19.99" after the currency
    /// code; a null price gives a dash, and an unknown interval adds no period suffix.
    /// </summary>
    internal static string Money(Price price, string interval)
    {
        if (price is null) return "–";
        string period = interval switch { "WEEKLY" => " / week", "MONTHLY" => " / month", "YEARLY" => " / year", _ => "" };
        return $"{price.Currency} {price.Amount / 100.0:#,0.##}{period}";
    }

    /// <summary>
    /// Enterprise with 5 seats on YEARLY reads "Enterprise (5 people), yearly"; an unknown plan
    /// code is shown as it stands.
    /// </summary>
    internal static string PlanName(HubLicence l) => l.Plan switch
    {
        "TRIAL" => "Free trial",
        "PERSONAL" => "Personal" + Interval(l.Interval),
        "ENTERPRISE" => $"Enterprise ({l.Seats} people)" + Interval(l.Interval),
        _ => l.Plan,
    };

    /// <summary>
    /// Checked in order: an unusable licence is always "Ended"; otherwise an active subscription
    /// "Renews", a prepaid one is "Paid until", and any other licence "Ends".
    /// </summary>
    internal static string EndLabel(HubLicence l) => !l.Usable ? "Ended"
        : l.HasSubscription && l.Status == "ACTIVE" ? "Renews"
        : l.Prepaid ? "Paid until" : "Ends";

    /// <summary>how a paid licence is paid: by card each period, or once with Mobile Money / card / bank.</summary>
    internal static string Payment(HubLicence l) => l.Prepaid ? "Pay once (Mobile Money, card or bank)"
        : l.HasSubscription && l.Status != "CANCELLED" ? "Card, renews automatically" : "";

    /// <summary>who is offered the Pay once options: a licence owner of a paid plan that no card subscription renews.</summary>
    internal static bool CanPayOnce(HubLicence l) => l.Role == "OWNER" && l.Plan != "TRIAL"
        && l.Interval is "WEEKLY" or "MONTHLY" or "YEARLY"
        && l.Status != "SUSPENDED"
        && (l.Prepaid || !l.HasSubscription || l.Status is "CANCELLED" or "EXPIRED");

    /// <summary>
    /// Any interval other than the three known codes reads as the generic "period".
    /// </summary>
    internal static string Period(string interval) => interval switch
    {
        "WEEKLY" => "week", "MONTHLY" => "month", "YEARLY" => "year", _ => "period",
    };

    /// <summary>
    /// Any other interval, including an empty one, is labelled as granted rather than billed.
    /// </summary>
    private static string Interval(string i) => i switch
    {
        "WEEKLY" => ", weekly", "MONTHLY" => ", monthly", "YEARLY" => ", yearly", _ => " (granted)",
    };

    /// <summary>
    /// Order matters: suspension wins over everything, an unusable licence shows as ended before
    /// payment states, and Payment failed and Cancelled appear only for licences still usable.
    /// </summary>
    internal static Border LicencePill(HubLicence? l)
    {
        if (l is null) return Pill("No licence", "Neutral");
        if (l.Status == "SUSPENDED") return Pill("Suspended", "Bad");
        if (!l.Usable) return Pill(l.Plan == "TRIAL" ? "Trial ended" : "Ended", "Bad");
        if (l.Status == "PAST_DUE") return Pill("Payment failed", "Warn");
        if (l.Status == "CANCELLED") return Pill("Cancelled", "Warn");
        return Pill(l.Plan == "TRIAL" ? "Trial active" : "Active", "Good");
    }

    /// <summary>
    /// Runs the action on the new object and returns that same object, so builders can call methods
    /// such as SetResourceReference right after an object initializer.
    /// </summary>
    private static T Tap<T>(this T value, Action<T> action) { action(value); return value; }
}
