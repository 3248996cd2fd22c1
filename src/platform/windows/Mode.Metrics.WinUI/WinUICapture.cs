/*
 * Reports a WinUI app's activity to a ModeClient: windows opening, gaining and losing focus and
 * closing, page navigations in Frames, clicks and Enter/Space presses on controls, and protocol
 * links at launch and later. Install stores the client and platform, subscribes to app-wide events
 * and queues a scan of the Application object's fields for windows. Each window found is hooked
 * once, and its XamlRoot is mapped to it in owners, and its content root gets pointer and key
 * handlers. Dialogs and other surfaces that are not Windows are registered the first time they
 * take focus, and are kept in others. When the last hooked window and the last such surface are
 * gone, Quit is sent.
 */
using System.Reflection;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.Windows.AppLifecycle;
using Mode.Metrics.Windows;
using VirtualKey = Windows.System.VirtualKey;

namespace Mode.Metrics.WinUI;

/// <summary>
/// All state is static and shared by every window; handlers check client for null, so nothing is
/// reported until Install has run.
/// </summary>
internal static class WinUICapture
{
    /// <summary>
    /// Null until Install; Hook, OnGotFocus, OnPointer and OnKey all return early while it is
    /// unset.
    /// </summary>
    private static ModeClient? client;
    private static WinUIPlatform? platform;
    /// <summary>
    /// Windows currently hooked; Add returning false is what stops Hook from subscribing twice.
    /// </summary>
    private static readonly HashSet<Window> windows = new();
    /// <summary>
    /// Windows that have closed, so a later Discover that still finds one in an app field does not
    /// hook it again.
    /// </summary>
    private static readonly HashSet<Window> closed = new();

    internal static void Install(ModeClient c, WinUIPlatform p)
    {
        client = c;
        platform = p;

        // When the exception object is null, a new Exception carrying only the message is reported
        // instead.
        Guard(() => Application.Current.UnhandledException += (_, e) =>
            c.DispatcherException(e.Exception ?? new Exception(e.Message)));

        // Focus changes are the only route by which non-Window surfaces such as dialogs get
        // registered.
        Guard(() => FocusManager.GotFocus += (_, e) => Guard(() => OnGotFocus(e.NewFocusedElement)));

        // Window content isn't built until its activation completes — which runs after the app constructor
        // returns, the same turn as this registration. Dispatch below Normal defers past it; if the layout
        // still isn't ready, the window is registered on its first activation.
        Guard(() => DispatcherQueue.GetForCurrentThread()?
            .TryEnqueue(DispatcherQueuePriority.Low, () => Guard(Discover)));

        Guard(() =>
        {
            var instance = AppInstance.GetCurrent();
            // Launch arguments: a protocol launch is reported once as a cold link, while
            // activations arriving later through Activated are reported as deep links.
            var args = instance.GetActivatedEventArgs();
            if (args.Kind == ExtendedActivationKind.Protocol
                && args.Data is global::Windows.ApplicationModel.Activation.IProtocolActivatedEventArgs pa)
            {
                c.ColdLink(pa.Uri.OriginalString);
            }
            instance.Activated += (_, a) => Guard(() =>
            {
                if (a.Kind == ExtendedActivationKind.Protocol
                    && a.Data is global::Windows.ApplicationModel.Activation.IProtocolActivatedEventArgs pa)
                {
                    c.DeepLink(pa.Uri.OriginalString);
                }
            });
        });
    }

    /// <summary>
    /// Swallows every exception, so one failed subscription in Install does not stop the others,
    /// and capture errors never propagate out of event callbacks.
    /// </summary>
    private static void Guard(Action action)
    {
        try { action(); } catch { }
    }

    // App-owned windows are the fields of `Application` subclasses; reflect over those since windows
    // appear as auto property backing fields (`<MainWindow>k__BackingField`).
    private static void Discover()
    {
        Application app = Application.Current;
        if (app is null) return;

        // Walks from the concrete app type up its base chain, stopping before Application itself;
        // DeclaredOnly makes each level list only its own fields.
        for (Type? t = app.GetType(); t is not null && t != typeof(Application); t = t.BaseType)
        {
            foreach (FieldInfo field in t.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Static
                | BindingFlags.Public | BindingFlags.NonPublic))
            {
                object? value;
                // A field whose read throws is skipped rather than ending the scan.
                try { value = field.IsStatic ? field.GetValue(null) : field.GetValue(app); }
                catch { continue; }

                if (value is Window w)
                {
                    Hook(w);
                }
                else if (value is System.Collections.IEnumerable list and not string)
                {
                    foreach (object? item in list)
                    {
                        if (item is Window each) Hook(each);
                    }
                }
            }
        }
    }

    /// <summary>
    /// The class name, so two open windows of the same type share an id.
    /// </summary>
    private static string Id(Window w) => w.GetType().Name;

    private static void Hook(Window w)
    {
        // The local copy of client is captured by the closures below.
        if (client is null || closed.Contains(w) || !windows.Add(w)) return;
        ModeClient c = client;

        // Deactivation is only reported as a blur; on activation the window is mapped again in
        // case its content or XamlRoot changed.
        w.Activated += (_, e) => Guard(() =>
        {
            if (e.WindowActivationState == WindowActivationState.Deactivated)
            {
                c.WindowBlurred(w, Id(w));
                return;
            }
            Map(w);
            platform?.Read(w.Content?.XamlRoot);
            c.WindowFocused(w, Id(w));
        });

        // The window moves from windows to closed; Quit fires only when no hooked window and no
        // other surface remain, so a surface still open keeps the session alive.
        w.Closed += (_, _) => Guard(() =>
        {
            windows.Remove(w);
            closed.Add(w);
            c.WindowClosed(w, Id(w));
            if (windows.Count == 0 && others.Count == 0) c.Quit();
        });

        w.SizeChanged += (_, _) => Guard(() => platform?.Read(w.Content?.XamlRoot));

        // The type name is passed both as the id and as the name argument.
        c.WindowOpened(w, Id(w), w.Title, w.GetType().Name, w.GetType().FullName);
        Map(w);

        // Content without a XamlRoot yet is mapped once it loads.
        if (w.Content is FrameworkElement f && f.XamlRoot is null)
        {
            f.Loaded += (_, _) => Guard(() => Map(w));
        }

        // Covers a window that was already active when hooked, whose Activated event had fired
        // before this subscription.
        if (IsForeground(w))
        {
            platform?.Read(w.Content?.XamlRoot);
            c.WindowFocused(w, Id(w));
        }
    }

    // Dialogs, pickers, and toast surfaces are their own XamlRoots; anything else is Window-shaped.
    // Owners keyed by XamlRoot.
    private static readonly Dictionary<XamlRoot, object> owners = new();
    /// <summary>
    /// Owners of non-Window surfaces, compared by reference.
    /// </summary>
    private static readonly HashSet<object> others = new(ReferenceEqualityComparer.Instance);

    // Which app object a XamlRoot's content belongs to: a Window, or for any other surface its content.
    private static object? OwnerOf(UIElement element)
    {
        // Null when the element has no XamlRoot or its root is not mapped yet.
        return element.XamlRoot is { } root && owners.TryGetValue(root, out var owner) ? owner : null;
    }

    // One pointer and one key handler per content root, catching handled events too; the frames below
    // the root are found when it is attached.
    private static readonly HashSet<UIElement> roots = new();

    /// <summary>
    /// The roots set keeps handlers from being added twice. handledEventsToo lets the capture see
    /// releases and key-ups that a button has already marked handled.
    /// </summary>
    private static void Attach(UIElement root)
    {
        if (!roots.Add(root)) return;

        root.AddHandler(UIElement.PointerReleasedEvent, new PointerEventHandler(OnPointer), handledEventsToo: true);
        root.AddHandler(UIElement.KeyUpEvent, new KeyEventHandler(OnKey), handledEventsToo: true);

        FindFrames(root);
    }

    // The topmost UIElement above the element in the visual tree, stopping at its XamlRoot's content.
    private static UIElement Top(UIElement element)
    {
        // The loop stops once top has reached the root's content; for an element outside that
        // content it climbs to the top of the visual tree.
        UIElement top = element;
        UIElement? content = element.XamlRoot?.Content;
        DependencyObject? parent = VisualTreeHelper.GetParent(element);
        while (parent is not null && top != content)
        {
            if (parent is UIElement e) top = e;
            parent = VisualTreeHelper.GetParent(parent);
        }
        return top;
    }

    private static readonly HashSet<Frame> frames = new();

    /// <summary>
    /// Breadth-first over the visual tree. Each Frame is subscribed once, and its current page is
    /// reported right away as a screen.
    /// </summary>
    private static void FindFrames(DependencyObject root)
    {
        Queue<(DependencyObject, int)> q = new();
        q.Enqueue((root, 0));
        int n = 0;
        // Visits at most 4000 nodes in total, whatever the depth.
        while (q.Count > 0 && n++ < 4000)
        {
            var (cur, depth) = q.Dequeue();
            if (cur is Frame f && frames.Add(f))
            {
                f.Navigated += OnNavigated;
                if (f.Content is { } c) Screen(f, c, f.SourcePageType ?? c.GetType());
            }
            // Nodes at depth 40 are still checked for Frames, but their children are not queued.
            if (depth >= 40) continue;
            int count = VisualTreeHelper.GetChildrenCount(cur);
            for (int i = 0; i < count; i++) q.Enqueue((VisualTreeHelper.GetChild(cur, i), depth + 1));
        }
    }

    private static void OnNavigated(object sender, NavigationEventArgs e)
    {
        Guard(() =>
        {
            // The page type falls back to the runtime type of the content when SourcePageType is
            // null.
            if (sender is not Frame f || e.Content is null) return;
            Screen(f, e.Content, e.SourcePageType ?? e.Content.GetType());

            // Frames nested in the page are searched once the page is loaded.
            if (e.Content is FrameworkElement page)
            {
                // A page that is not loaded yet has no visual children, so the search waits for
                // Loaded.
                if (page.IsLoaded) FindFrames(page);
                else page.Loaded += (_, _) => Guard(() => FindFrames(page));
            }
        });
    }

    private static void Screen(Frame f, object content, Type pageType)
    {
        // The owner is found through the frame's XamlRoot; it is null if that root has not been
        // mapped.
        client?.Navigated(OwnerOf(f), pageType.Name, pageType.FullName ?? pageType.Name);
    }

    private static void Map(Window w)
    {
        // Windows whose content has no XamlRoot yet are skipped here and mapped later, through the
        // Loaded handler or activation.
        if (w.Content?.XamlRoot is not { } r || w.Content is null) return;
        // If this root was claimed earlier by a surface registered through focus, that surface is
        // reported closed and the window takes over. Remove succeeds only for entries in others,
        // so a previous Window owner is simply replaced.
        if (owners.TryGetValue(r, out var prev) && others.Remove(prev))
        {
            client?.WindowClosed(prev, OtherId(prev));
        }
        owners[r] = w;
        Attach(w.Content);
    }

    private static bool IsForeground(Window w)
    {
        // Compares the window's HWND with the foreground HWND; any failure counts as not
        // foreground.
        try { return Microsoft.UI.Win32Interop.GetWindowFromWindowId(w.AppWindow.Id) == GetForegroundWindow(); }
        catch { return false; }
    }

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    // Surfaces are their own XamlRoots; the focused element's own subtree gets the click handlers.
    private static object? focusedOther;

    /// <summary>
    /// Attaches handlers to the top of the focused subtree so clicks inside surfaces are caught. An
    /// unknown XamlRoot first triggers Discover in case a Window owns it; otherwise the root
    /// content is registered as a surface.
    /// </summary>
    private static void OnGotFocus(DependencyObject focused)
    {
        if (client is null) return;
        if (focused is not UIElement e || e.XamlRoot is not { } r) return;
        Attach(Top(e));

        if (!owners.TryGetValue(r, out var owner))
        {
            Discover();
            if (!owners.TryGetValue(r, out owner) && r.Content is { } content)
            {
                owner = content;
                owners[r] = owner;
                others.Add(owner);
                Attach(content);
                // The title comes from the surface's AppWindow when one exists, and is null
                // otherwise.
                client.WindowOpened(owner, OtherId(owner), AppWindowOf(r)?.Title, OtherId(owner), content.GetType().FullName);
                // Owns its own AppWindow, so the close ends the span like a Window's Closed does.
                if (AppWindowOf(r) is { } surface)
                {
                    surface.Destroying += (_, _) => Guard(() =>
                    {
                        // Remove returning false stops a second close report for a surface that
                        // Map already closed.
                        if (!others.Remove(owner)) return;
                        client?.WindowClosed(owner, OtherId(owner));
                        if (windows.Count == 0 && others.Count == 0) client?.Quit();
                    });
                }
            }
        }

        // Focus on a surface is reported only when it differs from the last one, so moving between
        // controls inside one dialog reports once. Window focus is reported by Activated, and
        // focusing a Window clears focusedOther so the same surface is reported again when it
        // returns.
        if (owner is not null and not Window && owner != focusedOther)
        {
            focusedOther = owner;
            platform?.Read(r);
            client.WindowFocused(owner, OtherId(owner));
        }
        else if (owner is Window)
        {
            focusedOther = null;
        }
    }

    /// <summary>
    /// The element's Name when it is non-empty, or else its type name.
    /// </summary>
    private static string OtherId(object content)
        => content is FrameworkElement { Name: { Length: > 0 } n } ? n : content.GetType().Name;

    // Surface XamlRoots are their own AppWindows (dialogs, pickers, toasts).
    private static AppWindow? AppWindowOf(XamlRoot root)
    {
        // Null when the root has no ContentIslandEnvironment or the lookup throws.
        try { return root.ContentIslandEnvironment is { } env ? AppWindow.GetFromWindowId(env.AppWindowId) : null; }
        catch { return null; }
    }

    private static void OnPointer(object sender, PointerRoutedEventArgs e)
    {
        Guard(() =>
        {
            if (client is null) return;
            if (e.OriginalSource is not DependencyObject origin) return;
            // Relative to the window. It is read for the button state and is the position used
            // when the target has no root content.
            PointerPoint windowPoint = e.GetCurrentPoint(null);

            // Touch and pen releases always count; a mouse release counts only for the left button.
            if (e.Pointer.PointerDeviceType == PointerDeviceType.Mouse
                && windowPoint.Properties.PointerUpdateKind != PointerUpdateKind.LeftButtonReleased) return;

            FrameworkElement? target = Target(origin);
            if (target is null) return;

            // Coordinates are reported relative to the root content of the target's XamlRoot.
            UIElement? root = target.XamlRoot?.Content;
            global::Windows.Foundation.Point p = root is null ? windowPoint.Position : e.GetCurrentPoint(root).Position;
            string pointer = e.Pointer.PointerDeviceType switch
            {
                PointerDeviceType.Touch => "touch",
                PointerDeviceType.Pen => "pen",
                _ => "mouse",
            };
            Report(target, p.X, p.Y, pointer);
        });
    }

    private static void OnKey(object sender, KeyRoutedEventArgs e)
    {
        Guard(() =>
        {
            if (client is null) return;

            // Enter/Space on a focused button.
            if (e.Key is not (VirtualKey.Enter or VirtualKey.Space)) return;
            // Only a ButtonBase that is itself the source counts, and it is then resolved through
            // Target like a click.
            if (e.OriginalSource is not ButtonBase b || Target(b) is not { } target) return;

            UIElement? root = target.XamlRoot?.Content;
            // The target's centre in root coordinates: a 100 by 40 button at (20, 30) yields (70,
            // 50); without root content it is (0, 0).
            var p = root is null ? new global::Windows.Foundation.Point(0, 0) : target.TransformToVisual(root).TransformPoint(new global::Windows.Foundation.Point(target.ActualWidth / 2, target.ActualHeight / 2));
            Report(target, p.X, p.Y, "keyboard");
        });
    }

    private static void Report(FrameworkElement target, double x, double y, string pointer)
    {
        var info = Describe(target);
        if (info is null || client is null) return;
        // Math.Round uses banker's rounding by default: 12.5 becomes 12 and 13.5 becomes 14.
        client.Click(info, (int)Math.Round(x), (int)Math.Round(y), pointer);
    }

    /// <summary>
    /// Checks the origin and up to 15 of its ancestors for the first element with a role. Up to 8
    /// ancestors above that are then checked: a ScrollBar drops the click, and a page, user
    /// control, list item or dialog ends the climb. Each composite control passed replaces the
    /// result, so a Button inside a ComboBox's template reports as the ComboBox.
    /// </summary>
    private static FrameworkElement? Target(DependencyObject origin)
    {
        FrameworkElement? found = null;
        DependencyObject? cur = origin;
        for (int i = 0; cur is not null && i < 16; i++, cur = VisualTreeHelper.GetParent(cur))
        {
            if (cur is not FrameworkElement fe) continue;
            if (Role(fe) is not null) { found = fe; break; }
        }
        if (found is null) return null;

        DependencyObject? p = VisualTreeHelper.GetParent(found);
        for (int i = 0; p is not null && i < 8; i++, p = VisualTreeHelper.GetParent(p))
        {
            if (p is ScrollBar) return null;
            if (p is Page or UserControl or SelectorItem or ContentDialog) break;

            // Parts inside a composite control report as the control itself.
            if (p is ComboBox or AutoSuggestBox or NumberBox or CalendarDatePicker or DatePicker or TimePicker
                or Slider or ToggleSwitch or TextBox or PasswordBox or RichEditBox or SplitButton)
                found = (FrameworkElement)p;
        }
        return found;
    }

    // Controls only; panels and the surrounding layout produce no events.
    private static string? Role(FrameworkElement e) => e switch
    {
        TextBox or PasswordBox or RichEditBox or AutoSuggestBox or NumberBox => "textbox",
        CheckBox => "checkbox",
        RadioButton => "radio",
        ToggleSwitch or ToggleButton => "switch",
        HyperlinkButton => "link",
        ButtonBase or SplitButton => "button",
        Slider => "slider",
        ComboBox or ComboBoxItem or CalendarDatePicker or DatePicker or TimePicker => "select",
        TabViewItem => "tab",
        NavigationViewItem or MenuFlyoutItemBase => "menuitem",
        SelectorItem => "list",
        _ => null,
    };

    internal static ElementInfo? Describe(FrameworkElement target)
    {
        // Role checks CheckBox, RadioButton and HyperlinkButton before ButtonBase because they
        // derive from it; placed after, they would all read as button.
        string? role = Role(target);
        if (role is null) return null;

        // Field is set only for text inputs. Name falls back to the AutomationId, and blank values
        // become null.
        var info = new ElementInfo
        {
            Type = target.GetType().Name,
            Role = role,
            Field = role == "textbox",
            Name = string.IsNullOrWhiteSpace(target.Name) ? Empty(AutomationProperties.GetAutomationId(target)) : target.Name,
            Label = Empty(AutomationProperties.GetName(target)),
        };

        // Only string headers and content count; otherwise buttons and navigation items use their
        // first visible text.
        info.Text = target switch
        {
            MenuFlyoutItem m => m.Text,
            TabViewItem t => t.Header as string,
            NavigationViewItem n => n.Content as string ?? FirstText(n),
            ButtonBase b => b.Content as string ?? FirstText(b),
            _ => null,
        };

        // Owner view down to the target: every path names its surface.
        UIElement? owner = target.XamlRoot?.Content;
        // Starts at the parent, so the target is left out of its own path.
        var nodes = new List<(string Type, string? Name)>();
        DependencyObject? cur = VisualTreeHelper.GetParent(target);
        while (cur is not null)
        {
            // Inserting at index 0 orders the path from the root down to the target.
            if (cur is FrameworkElement e && Keep(e))
                nodes.Insert(0, (e.GetType().Name, string.IsNullOrWhiteSpace(e.Name) ? null : e.Name));
            // The check comes after the insert, so the root content itself is included when Keep
            // accepts it.
            if (cur == owner) break;
            cur = VisualTreeHelper.GetParent(cur);
        }
        var o = OwnerOf(target);
        // The first entry names the surface, or is "Window" when the target's root is unmapped.
        nodes.Insert(0, (o is Window win ? Id(win) : o is not null ? OtherId(o) : "Window", null));
        info.Path = nodes;
        return info;
    }

    // Framework wrappers, content shells, and scroll/items infrastructure stay out.
    private static bool Keep(FrameworkElement e)
    {
        // Any named element is kept. ItemsStackPanel and the other excluded types are Panels, so
        // they must be rejected before the Panel test below.
        if (!string.IsNullOrWhiteSpace(e.Name)) return true;
        if (e is ContentPresenter or Border or ScrollViewer or ItemsPresenter or ItemsStackPanel
            or ItemsWrapGrid or VirtualizingStackPanel) return false;
        return e is Panel or Page or UserControl or Frame or ItemsControl
            or SelectorItem or ContentDialog or NavigationView or TabView;
    }

    /// <summary>
    /// Maps null, empty and whitespace-only strings to null.
    /// </summary>
    private static string? Empty(string? s) => string.IsNullOrWhiteSpace(s) ? null : s;

    // Breadth-first search for the first non-empty text block, up to six levels deep.
    private static string? FirstText(DependencyObject root)
    {
        // Breadth-first order returns the shallowest matching TextBlock. There is no node cap
        // here, only the depth limit.
        Queue<(DependencyObject, int)> q = new();
        q.Enqueue((root, 0));
        while (q.Count > 0)
        {
            var (cur, depth) = q.Dequeue();
            if (cur is TextBlock tb && !string.IsNullOrWhiteSpace(tb.Text)) return tb.Text;
            if (depth >= 6) continue;
            int count = VisualTreeHelper.GetChildrenCount(cur);
            for (int i = 0; i < count; i++) q.Enqueue((VisualTreeHelper.GetChild(cur, i), depth + 1));
        }
        return null;
    }
}
