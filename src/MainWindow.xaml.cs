/*
 * Builds every page of the window in code and sends each server or file action through Run, which
 * returns an ended session to sign-in and shows other failures at the top of the page. StartAsync
 * resumes the session before the first page appears. ShowAsync clears the page and rebuilds it
 * from fresh server data, which is why each action that changes state ends by calling ShowAsync.
 * The products page combines the server's reply with the installer's local state to decide which
 * install, update and remove buttons to offer. Installs download a zip into the data folder and
 * run the installer on a worker thread.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using GarraTix.UI;

namespace ObneMex;

/// <summary>
/// The Hub's one window: a sidebar, a notice area and the current page ("sign-in", "products" or
/// "settings"), each page built in code with Ui.
/// </summary>
internal partial class MainWindow : Window
{
    private readonly HubSession session;
    private readonly IHubApi api;
    private readonly AddinInstaller installer;
    /// <summary>
    /// The last update-check result. It outlives the settings page, so rebuilding that page shows
    /// it again.
    /// </summary>
    private string updateLine = "";
    /// <summary>
    /// The status line of the most recently built settings page, replaced each time that page is
    /// built.
    /// </summary>
    private TextBlock? updateText;

    internal MainWindow(HubSession session, IHubApi api, AddinInstaller installer)
    {
        this.session = session;
        this.api = api;
        this.installer = installer;
        // Must run before VersionText and the other named elements are used.
        InitializeComponent();
        HubTheme.Apply(this, HubTheme.Dark);
        VersionText.Text = "Version " + HubInfo.Version;
    }

    /// <summary>Set by Program: checks for an app update and returns the line to show.</summary>
    internal Func<Task<string>>? CheckAppUpdate { get; set; }

    /// <summary>Resumes the saved session, else opens the sign-in page.</summary>
    internal async Task StartAsync(Action<string> report)
    {
        bool resumed;
        try
        {
            // False means no saved session could be resumed, and the sign-in page opens.
            resumed = await session.ResumeAsync();
        }
        catch (HubException ex) when (ex.IsNetwork)
        {
            // The saved hub token is still held, so trying again lets TokenAsync renew it.
            PageBody.Children.Clear();
            // The retry goes through ShowAsync and so through Run: if the session has ended by
            // then, the user lands on sign-in.
            PageBody.Children.Add(Ui.Alert(ex.Message, "Bad",
                Action("Try again", "TryAgain", () => ShowAsync("products"))));
            return;
        }
        // A progress line is reported only when the products page is about to load.
        if (resumed) report("Loading your products…");
        await ShowAsync(resumed ? "products" : "sign-in");
    }

    /// <summary>A notice above the page, with a button that runs the action.</summary>
    internal void Notice(string text, string action, Action onClick)
    {
        var button = Ui.Button(action, "NoticeAction");
        button.Click += (_, _) => onClick();
        // Notices sit outside PageBody, so changing pages does not remove them.
        Notices.Children.Add(Ui.Alert(text, "Good", button));
    }

    /// <summary>
    /// Fire-and-forget for event handlers; failures of the page itself are handled inside Run.
    /// </summary>
    internal void Navigate(string page) => _ = ShowAsync(page);

    private void NavProducts_Click(object sender, RoutedEventArgs e) => Navigate("products");

    private void NavSettings_Click(object sender, RoutedEventArgs e) => Navigate("settings");

    private Task ShowAsync(string page) => Run(async () =>
    {
        PageBody.Children.Clear();
        PageScroll.ScrollToTop();
        // The "on" tag marks the active sidebar button, and both tags are cleared for the sign-in
        // page.
        NavProducts.Tag = page == "products" ? "on" : null;
        NavSettings.Tag = page == "settings" ? "on" : null;
        ShowUser();
        // Any page name other than "products" and "settings" builds the sign-in page.
        if (page == "products") await ProductsPage();
        else if (page == "settings") SettingsPage();
        else await SignInPage();
    });

    /// <summary>
    /// Runs a server call: an ended session goes back to sign-in, any other failure shows its message
    /// at the top of the page.
    /// </summary>
    private async Task Run(Func<Task> work)
    {
        try
        {
            await work();
        }
        catch (HubException ex) when (ex.Code == "HUB_SESSION_ENDED")
        {
            // This filter has to come before the general HubException catch, or an ended session
            // would only show an alert.
            await ShowAsync("sign-in");
        }
        catch (Exception ex) when (ex is HubException or IOException or UnauthorizedAccessException)
        {
            // Inserted at index 0, so the alert sits above whatever part of the page was built
            // before the failure.
            PageBody.Children.Insert(0, Ui.Alert(ex.Message, "Bad"));
            PageScroll.ScrollToTop();
        }
    }

    /// <summary>A button that runs its work through Run, disabled while it runs.</summary>
    private Button Action(string text, string name, Func<Task> work)
    {
        var button = Ui.Button(text, name);
        button.Click += async (_, _) =>
        {
            // Disabled so repeated clicks cannot start the work twice; re-enabled in finally even
            // if Run throws.
            button.IsEnabled = false;
            try { await Run(work); }
            finally { button.IsEnabled = true; }
        };
        return button;
    }

    private Button Link(string text, string name, string url) =>
        Action(text, name, () => { GoogleSignIn.OpenBrowser(url); return Task.CompletedTask; });

    private void ShowUser()
    {
        // With no user, the sidebar reads "Not signed in" and the email is blank.
        UserName.Text = session.User?.Name ?? "Not signed in";
        UserEmail.Text = session.User?.Email ?? "";
    }

    private static TextBlock Heading(string text) =>
        Ui.Text(text, 24, weight: FontWeights.Bold, margin: new Thickness(0, 0, 0, 16));

    private async Task SignInPage()
    {
        PageBody.Children.Add(Heading("Sign in to VELTERIO"));
        var email = new TextBox();
        var password = new PasswordBox();
        var remember = new CheckBox
        {
            Content = "Keep me signed in", IsChecked = session.Remembered, Margin = new Thickness(0, 14, 0, 0),
        };
        // The checkbox is read when the button is clicked, not when the page is built.
        var signIn = Action("Sign in", "SignIn", async () =>
        {
            await session.SignInAsync(email.Text, password.Password, remember.IsChecked == true);
            await ShowAsync("products");
        });
        // Pressing Enter in the form triggers this button.
        signIn.IsDefault = true;
        var form = new StackPanel { MaxWidth = 420, HorizontalAlignment = HorizontalAlignment.Left };
        form.Children.Add(Ui.Caption("Email"));
        form.Children.Add(email);
        form.Children.Add(Ui.Caption("Password"));
        form.Children.Add(password);
        form.Children.Add(remember);
        form.Children.Add(Ui.Buttons(signIn,
            Action("Sign in with Google", "SignInGoogle", () => SignInWithGoogle(remember.IsChecked == true))));
        PageBody.Children.Add(Ui.Surface(form, new Thickness(24)));

        PageBody.Children.Add(Ui.Caption("VELTERIO products"));
        var list = new StackPanel();
        PageBody.Children.Add(list);
        // A catalog failure puts muted text inside the list instead of an alert, and the form
        // above stays usable.
        try
        {
            foreach (var product in (await api.CatalogAsync()).Products)
                list.Children.Add(Card(ProductHeader(product, null)));
        }
        catch (HubException ex)
        {
            list.Children.Add(Ui.Text(ex.Message, 12, "MutedBrush"));
        }
    }

    private async Task SignInWithGoogle(bool remember)
    {
        // The client id is fetched on every click; when the server gives none, the HubException is
        // shown by Run.
        var config = await api.ConfigAsync();
        if (config.GoogleClientId is null)
            throw new HubException("GOOGLE_UNAVAILABLE",
                "Sign in with Google is not available right now. Please sign in with your email and password.");
        // If five minutes pass without a redirect, GoogleSignIn stops its listener and throws
        // GOOGLE_CANCELLED. The button stays disabled until then.
        using var wait = new CancellationTokenSource(TimeSpan.FromMinutes(5));
        var code = await GoogleSignIn.SignInAsync(config.GoogleClientId, wait.Token);
        await session.SignInWithGoogleAsync(code, remember);
        await ShowAsync("products");
    }

    private static Border Card(UIElement body)
    {
        var card = Ui.Surface(body, new Thickness(20));
        card.Margin = new Thickness(0, 0, 0, 14);
        return card;
    }

    private static DockPanel ProductHeader(HubProduct product, UIElement? pill)
    {
        var head = new DockPanel();
        var mark = Ui.Mark(product.Name, product.Id);
        mark.Margin = new Thickness(0, 0, 14, 0);
        // The mark docks left and the pill right before the text is added. The text is added last,
        // so it fills the space left between them.
        DockPanel.SetDock(mark, Dock.Left);
        head.Children.Add(mark);
        if (pill is not null)
        {
            DockPanel.SetDock(pill, Dock.Right);
            head.Children.Add(pill);
        }
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(Ui.Text(product.Name, 16, weight: FontWeights.SemiBold));
        // For example, "Revit add-in · Revit 2026, 2027".
        text.Children.Add(Ui.Text(product.Kind + " · Revit " + string.Join(", ", product.RevitVersions), 12, "MutedBrush"));
        head.Children.Add(text);
        return head;
    }

    private async Task ProductsPage()
    {
        // The token is obtained first. A HUB_SESSION_ENDED from either call reaches Run and opens
        // sign-in.
        var reply = await api.ProductsAsync(await session.TokenAsync());
        // The sidebar is filled again because the name shown while the page was being cleared was
        // read before the token call ran.
        ShowUser();
        // Local install state, read once and used for the tile, the all-users warning and the
        // install block.
        var state = installer.Inspect();
        PageBody.Children.Add(Heading("Your products"));
        // The -12 right margin offsets the 12 right margin given to each tile, so the last column
        // ends flush with the page.
        var tiles = new UniformGrid { Columns = 3, Margin = new Thickness(0, 0, -12, 6) };
        tiles.Children.Add(Ui.Tile("Products", reply.Products.Count.ToString(), "", "TealBrush", "ProductCount"));
        // Counts usable licences across all products, not products that have one.
        tiles.Children.Add(Ui.Tile("Usable licences",
            reply.Products.Sum(p => p.Licenses.Count(l => l.Usable)).ToString(), "", "GoodBrush", "UsableLicences"));
        // Shows "Build 14" with no note when installed, and "–" with "Not installed" otherwise.
        tiles.Children.Add(Ui.Tile("In Revit " + installer.Paths.Revit,
            state.UserBuild is { } b ? "Build " + b : "–", state.UserBuild is null ? "Not installed" : "",
            "RoseBrush", "InstalledBuild"));
        foreach (FrameworkElement tile in tiles.Children) tile.Margin = new Thickness(0, 0, 12, 12);
        PageBody.Children.Add(tiles);

        if (state.MachineCopy)
            PageBody.Children.Add(Ui.Alert("VELTERIO is also installed for all users of this computer (by an "
                + "older installer). Remove that copy, so Revit does not load VELTERIO twice.", "Warn",
                Action("Remove the all-users copy", "RemoveMachineCopy", RemoveMachineCopy)));
        if (reply.Products.Count == 0)
            PageBody.Children.Add(Ui.Text("You have no VELTERIO products yet.", 13, "MutedBrush"));

        foreach (var product in reply.Products)
        {
            var body = new StackPanel();
            // The pill shows the first usable licence, else the first licence of any kind, else
            // null when the product has none.
            var shown = product.Licenses.FirstOrDefault(l => l.Usable) ?? product.Licenses.FirstOrDefault();
            body.Children.Add(ProductHeader(product, Ui.LicencePill(shown)));
            foreach (var licence in product.Licenses) Licence(body, licence, reply.Links);
            if (product.TrialAvailable)
                body.Children.Add(Ui.Buttons(Action($"Start free trial: {product.TrialDays} days free", "StartTrial",
                    async () =>
                    {
                        await api.StartTrialAsync(await session.TokenAsync());
                        await ShowAsync("products");
                    })));
            // The product whose package AddinInstaller takes.
            if (product.Id == "rebar-suite") InstallBlock(body, product, state);
            PageBody.Children.Add(Card(body));
        }
        PageBody.Children.Add(Ui.Buttons(
            Link("Manage account", "ManageAccount", reply.Links.Account),
            Link("See pricing", "SeePricing", reply.Links.Pricing)));
    }

    private void Licence(StackPanel body, HubLicence l, HubLinks links)
    {
        body.Children.Add(Ui.Divider());
        body.Children.Add(Ui.Text(Ui.PlanName(l), 14, weight: FontWeights.SemiBold, margin: new Thickness(0, 0, 0, 6)));
        var rows = new List<(string Label, string Value)>
        {
            (Ui.EndLabel(l), l.CurrentPeriodEnd.ToLocalTime().ToString("d MMMM yyyy")),
        };
        // Price and Payment rows appear only when there is something to show; Seats and Days left
        // are always listed.
        if (l.Price is { } price) rows.Add(("Price", Ui.Money(price, l.Interval)));
        if (Ui.Payment(l) is { Length: > 0 } payment) rows.Add(("Payment", payment));
        rows.Add(("Seats", l.Seats.ToString()));
        rows.Add(("Days left", l.DaysLeft.ToString()));
        body.Children.Add(Ui.Rows(rows.ToArray()));
        body.Children.Add(Ui.Caption("Devices"));
        body.Children.Add(Ui.Table(["Name", "System"], [new GridLength(1, GridUnitType.Star), new GridLength(1, GridUnitType.Star)],
            l.Devices.Select(d => new object[] { d.Name, d.Os }), "No computer uses this licence yet."));
        // The pay-once link opens the account page, not a payment for this licence.
        if (Ui.CanPayOnce(l))
            body.Children.Add(Ui.Buttons(Link("Pay once for another " + Ui.Period(l.Interval), "PayOnce", links.Account)));
    }

    private void InstallBlock(StackPanel body, HubProduct product, InstalledState state)
    {
        string revit = installer.Paths.Revit;
        body.Children.Add(Ui.Divider());
        body.Children.Add(Ui.Text("VELTERIO in Revit " + revit, 14, weight: FontWeights.SemiBold, margin: new Thickness(0, 0, 0, 6)));
        // Without Revit, only the warning is shown: no rows, status line or buttons.
        if (!state.RevitInstalled)
        {
            body.Children.Add(Ui.Alert($"Revit {revit} was not found on this computer. Install Revit {revit} first.", "Warn"));
            return;
        }
        var status = Ui.Text("", 12, "MutedBrush", margin: new Thickness(0, 6, 0, 0));
        var rows = new List<(string Label, string Value)>();
        var buttons = new List<UIElement>();
        var latest = product.Latest;
        if (latest is not null)
        {
            rows.Add(("Latest version", $"{latest.Version} (build {latest.Build})"));
            // Bytes are divided by 1048576, so 5,500,000 bytes show as "5.2 MB".
            if (latest.Size is { } size) rows.Add(("Download size", $"{size / 1048576.0:0.#} MB"));
            if (latest.Notes is { Length: > 0 } notes) rows.Add(("What's new", notes));
        }
        // The branches are tried in order: no right to install, not installed, then installed but
        // older than latest. An installed current build gets no install or update button.
        if (!product.CanInstall)
            body.Children.Add(Ui.Alert(product.InstallMessage ?? "Your licence does not let you install VELTERIO.", "Warn"));
        else if (state.UserBuild is null)
            buttons.Add(Action("Install", "Install", () => Install(product, status)));
        else if (latest is not null && state.UserBuild < latest.Build)
        {
            if (latest.Required)
                body.Children.Add(Ui.Alert($"Version {latest.Version} is a required update. Install it before you use VELTERIO again.", "Warn"));
            buttons.Add(Action("Update to " + latest.Version, "Update", () => Install(product, status)));
        }
        // Remove is offered for any installed copy, even when the licence no longer allows
        // installing.
        if (state.UserBuild is { } build)
        {
            // A build of 0 means a copy is present but its build number is not known.
            rows.Add(("Installed", build > 0 ? "Build " + build : "Yes (its build is not known)"));
            buttons.Add(Action("Remove", "Remove", () =>
            {
                // Runs on the UI thread and finishes before the page is rebuilt.
                installer.Uninstall();
                return ShowAsync("products");
            }));
        }
        body.Children.Add(Ui.Rows(rows.ToArray()));
        body.Children.Add(status);
        body.Children.Add(Ui.Buttons(buttons.ToArray()));
    }

    /// <summary>Downloads the build the server names and installs it, off the UI thread.</summary>
    private async Task Install(HubProduct product, TextBlock status)
    {
        // Asks for the latest build, or sends no build when the product names none. The file is
        // named after the build the server returns.
        var link = await api.DownloadLinkAsync(await session.TokenAsync(), product.Latest?.Build);
        string file = Path.Combine(HubInfo.DataDir, "downloads", $"velterio-{link.Build}.zip");
        try
        {
            // Progress<T> posts its reports to the context it was created on, so the status text
            // is changed on the UI thread even while the installer runs on a worker.
            await api.DownloadFileAsync(link.Url, file, new Progress<double>(p => status.Text = $"Downloading… {p:P0}"));
            var step = new Progress<string>(s => status.Text = s + "…");
            // The installer gets the server's SHA-256 and build along with the file.
            await Task.Run(() => installer.Install(file, link.Sha256, link.Build, step));
        }
        finally
        {
            // The zip is deleted whether the install succeeded or not. A failure then propagates
            // to Run, and the page is not rebuilt.
            if (File.Exists(file)) File.Delete(file);
        }
        await ShowAsync("products");
    }

    /// <summary>Starts this program elevated in its helper mode to remove the all-users copy.</summary>
    private async Task RemoveMachineCopy()
    {
        var paths = installer.Paths;
        // A folder such as backups\20270113-091500-all-users under the work folder, in local time.
        string backup = Path.Combine(paths.WorkDir, "backups", $"{DateTime.Now:yyyyMMdd-HHmmss}-all-users");
        int exit;
        try
        {
            // The runas verb needs UseShellExecute and asks Windows for elevation; the Revit
            // version and the backup folder are passed quoted.
            using var helper = Process.Start(new ProcessStartInfo(Environment.ProcessPath!,
                $"--remove-machine-install \"{paths.Revit}\" \"{backup}\"") { UseShellExecute = true, Verb = "runas" })!;
            await helper.WaitForExitAsync();
            exit = helper.ExitCode;
        }
        catch (Win32Exception)
        {
            throw new HubException("ELEVATION_REFUSED",
                "Windows did not allow the all-users copy to be removed. Try again and answer Yes.");
        }
        // Any nonzero exit code from the helper is reported as a failure.
        if (exit != 0)
            throw new HubException("MACHINE_COPY_FAILED",
                "The all-users copy could not be removed (a file is in use or access was refused). Close Revit and try again.");
        await ShowAsync("products");
    }

    private void SettingsPage()
    {
        PageBody.Children.Add(Heading("Settings"));

        var dark = StudioControls.Switch("Dark theme", "Theme", "Dark colours for this window.");
        dark.IsChecked = HubTheme.Dark;
        dark.Click += (_, _) =>
        {
            // The theme is re-applied from HubTheme.Dark after Save, not straight from the switch.
            HubTheme.Save(dark.IsChecked == true);
            HubTheme.Apply(this, HubTheme.Dark);
        };
        PageBody.Children.Add(StudioControls.Card("1", "Appearance", dark));

        var account = new StackPanel();
        var keep = StudioControls.Switch("Keep me signed in", "Session", "Stay signed in on this computer when the app closes.");
        keep.IsChecked = session.Remembered;
        // Takes effect at once; no other save step follows.
        keep.Click += (_, _) => session.Remember(keep.IsChecked == true);
        account.Children.Add(keep);
        // Sign-out buttons appear only while a user is signed in.
        if (session.User is { } user)
        {
            account.Children.Add(Ui.Text("Signed in as " + user.Email, 12, "MutedBrush", margin: new Thickness(0, 6, 0, 0)));
            account.Children.Add(Ui.Buttons(
                Action("Sign out", "SignOut", async () =>
                {
                    await session.SignOutAsync();
                    await ShowAsync("sign-in");
                }),
                Action("Sign out everywhere", "SignOutEverywhere", async () =>
                {
                    await session.SignOutEverywhereAsync();
                    await ShowAsync("sign-in");
                })));
        }
        PageBody.Children.Add(StudioControls.Card("2", "Account", account));

        var updates = new StackPanel();
        updates.Children.Add(Ui.Text("VELTERIO app version " + HubInfo.Version));
        // The line lives in a field: a found update opens this page anew while the check still runs.
        updateText = Ui.Text(updateLine, 12, "MutedBrush", margin: new Thickness(0, 6, 0, 0));
        updates.Children.Add(Ui.Buttons(Action("Check for updates", "CheckUpdates", async () =>
        {
            // Reads the field when clicked, so if the page was rebuilt during the check, the
            // newest page's line is the one updated.
            updateText.Text = "Checking for updates…";
            // With no checker set, the line is cleared.
            updateLine = CheckAppUpdate is { } check ? await check() : "";
            updateText.Text = updateLine;
        })));
        updates.Children.Add(updateText);
        PageBody.Children.Add(StudioControls.Card("3", "App updates", updates));
    }
}
