/*
 * Runs a local web dashboard inside a WinForms window through WebView2, with at most one desktop
 * window per user and port. RunDesktop holds a named mutex to become the owner, or finds the
 * owner's window by a window property and posts it a registered message so that window brings
 * itself forward. Once the form is shown, it creates a WebView2 environment beside the storage
 * folder, starts an AppService, and navigates to the loopback origin with the service's access
 * key. Navigation and new-window requests are limited to that origin, and popups share the same
 * environment. The closing flag is set once a close goes through, and it is checked after every
 * await so late continuations stop early.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

internal sealed class Host : Form
{
    [DllImport("user32.dll")] private static extern bool EnumWindows(WindowVisitor visitor, IntPtr state);
    [DllImport("user32.dll", CharSet=CharSet.Unicode)] private static extern bool SetProp(IntPtr window, string name, IntPtr value);
    [DllImport("user32.dll", CharSet=CharSet.Unicode)] private static extern IntPtr GetProp(IntPtr window, string name);
    [DllImport("user32.dll", CharSet=CharSet.Unicode)] private static extern IntPtr RemoveProp(IntPtr window, string name);
    [DllImport("user32.dll", CharSet=CharSet.Unicode)] private static extern int RegisterWindowMessage(string name);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);
    [DllImport("user32.dll")] private static extern bool AllowSetForegroundWindow(uint processId);
    [DllImport("user32.dll")] private static extern bool PostMessage(IntPtr window, int message, IntPtr wParam, IntPtr lParam);
    [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr window);
    [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr window, int command);
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr window);
    private delegate bool WindowVisitor(IntPtr window, IntPtr state);
    /// <summary>
    /// Every process that registers the same name gets the same message number;
    /// RegisterWindowMessage returns 0 on failure, which WndProc checks before matching.
    /// </summary>
    private static readonly int activateMessage = RegisterWindowMessage("BRARANIX.ParkingBusiness.Activate");

    /// <summary>
    /// Polls every 50 ms for up to five seconds. Either this process takes the mutex and runs the
    /// form until it closes, or an existing window accepts the activation message; if neither
    /// happens in time, it returns without opening a window.
    /// </summary>
    internal static void RunDesktop(int port, bool demo)
    {
        string instance, user;
        // Mono does not implement the SID (User), so the account name stands in for it there.
        using (WindowsIdentity current = WindowsIdentity.GetCurrent())
            try { user = current.User.Value; } catch (NotImplementedException) { user = current.Name; }
        // Including both the user and the port gives each user and port its own instance; this one
        // string names both the session-local mutex and the window property.
        instance = "BRARANIX.ParkingBusiness.Desktop." + user + "." + port;
        using (Mutex owner = new Mutex(false, @"Local\" + instance))
        {
            Stopwatch wait = Stopwatch.StartNew();
            do
            {
                bool acquired;
                // WaitOne(0) does not block. An abandoned mutex means the previous owner exited
                // without releasing it, and the wait still grants ownership, so it counts as
                // acquired.
                try { acquired = owner.WaitOne(0); }
                catch (AbandonedMutexException) { acquired = true; }
                if (acquired)
                {
                    // The mutex is released on the thread that acquired it, after the message loop
                    // ends, so a later launch can take over.
                    try { using (Host host = new Host(port, demo, instance)) Application.Run(host); }
                    finally { owner.ReleaseMutex(); }
                    return;
                }
                // Activation fails while the owner has not yet created its handle and property, so
                // the loop retries until the timeout.
                if (ActivateRunningWindow(instance))
                    return;
                Thread.Sleep(50);
            } while (wait.ElapsedMilliseconds < 5000);
        }
    }

    /// <summary>
    /// Walks the top-level windows looking for one that carries the instance property, which Host
    /// sets in OnHandleCreated. Returning false from the visitor stops the walk after the first
    /// successful post; a failed post keeps searching.
    /// </summary>
    private static bool ActivateRunningWindow(string instance)
    {
        bool sent = false;
        EnumWindows(delegate(IntPtr window, IntPtr state)
        {
            if (GetProp(window, instance) == IntPtr.Zero) return true;
            uint processId;
            GetWindowThreadProcessId(window, out processId);
            if (processId == 0) return true;
            // This grants the target process the right to take the foreground, which Windows can
            // otherwise refuse to a process that is not in front.
            AllowSetForegroundWindow(processId);
            sent = PostMessage(window, activateMessage, IntPtr.Zero, IntPtr.Zero);
            return !sent;
        }, IntPtr.Zero);
        return sent;
    }

    protected override void OnHandleCreated(EventArgs args)
    {
        base.OnHandleCreated(args);
        // The property value must be nonzero because ActivateRunningWindow treats zero as absent.
        // A failed SetProp throws with the last Win32 error.
        if (desktopInstance != null && !SetProp(Handle, desktopInstance, new IntPtr(1))) throw new Win32Exception();
    }

    protected override void OnHandleDestroyed(EventArgs args)
    {
        if (desktopInstance != null) RemoveProp(Handle, desktopInstance);
        base.OnHandleDestroyed(args);
    }

    protected override void WndProc(ref Message message)
    {
        // Only windows started through RunDesktop answer activation, and none answer once closing
        // has begun.
        if (activateMessage != 0 && message.Msg == activateMessage && desktopInstance != null && !closing)
        {
            // Command 9 restores a minimized window before it is brought forward.
            if (IsIconic(message.HWnd)) ShowWindow(message.HWnd, 9);
            SetForegroundWindow(message.HWnd);
            return;
        }
        base.WndProc(ref message);
    }

    private readonly int port;
    private readonly bool demo;
    private readonly string desktopInstance;
    private readonly string storage;
    private readonly string webRoot;
    private readonly Uri appOrigin;
    private readonly WebView2 dashboard = new WebView2 { Dock = DockStyle.Fill };
    private readonly Label startup = new Label
    {
        Dock = DockStyle.Fill,
        Text = "Starting Parking Business…",
        TextAlign = ContentAlignment.MiddleCenter,
        Padding = new Padding(24),
        BackColor = Color.White
    };
    private CoreWebView2Environment environment;
    private AppService service;
    private Form capacityPopup;
    private bool closing;

    /// <summary>
    /// A null desktopInstance turns off the window property and activation handling. The port is
    /// checked before the origin is built from it.
    /// </summary>
    internal Host(int port, bool demo, string desktopInstance = null)
    {
        if (port < 1 || port > 65535) throw new ArgumentOutOfRangeException("port");
        this.port = port;
        this.demo = demo;
        this.desktopInstance = desktopInstance;
        appOrigin = new Uri("http://127.0.0.1:" + port + "/");
        webRoot = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Web");
        // When the environment variable is set, it replaces the per-user default. Otherwise demo
        // and real data go to separate subfolders.
        string configured = Environment.GetEnvironmentVariable("BRARANIX_DATA_DIR");
        storage = Path.GetFullPath(string.IsNullOrEmpty(configured)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Parking Business", demo ? "demo" : "data")
            : configured);
        Text = demo ? "Parking Business — Demo" : "Parking Business";
        Width = 1280;
        Height = 840;
        MinimumSize = new Size(560, 430);
        AutoScaleMode = AutoScaleMode.Dpi;
        StartPosition = FormStartPosition.CenterScreen;
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        Font = new Font("Segoe UI", 10F);
        Controls.Add(dashboard);
        // The label is added last and brought to the front, so it covers the view until
        // OpenDashboard hides it.
        Controls.Add(startup);
        startup.BringToFront();
        // Initialisation waits for Shown so the window is visible while WebView2 starts.
        Shown += OpenDashboard;
    }

    /// <summary>
    /// An async void handler, so every failure is caught here and shown on the startup label. The
    /// view is configured before the service starts and before the first navigation, so filtering
    /// is in place from the start.
    /// </summary>
    private async void OpenDashboard(object sender, EventArgs args)
    {
        try
        {
            if (!Directory.Exists(webRoot))
                throw new DirectoryNotFoundException("The Parking Business Web folder is missing. Reinstall the application.");
            // Trailing separators are stripped first, so a storage path ending in "data\" gives
            // the sibling folder "data.webview2" rather than a folder inside it.
            string profile = storage.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + ".webview2";
            environment = await CoreWebView2Environment.CreateAsync(null, profile);
            // The form may have closed during the await; returning here avoids touching disposed
            // controls or starting a service after shutdown.
            if (closing || IsDisposed) return;
            await dashboard.EnsureCoreWebView2Async(environment);
            if (closing || IsDisposed) return;
            ConfigureView(dashboard.CoreWebView2, false);
            service = new AppService(webRoot, storage, port, false, demo);
            // RequestClose marshals to the UI thread, so the service may raise this from any
            // thread.
            service.ShutdownRequested = RequestClose;
            service.StartUpdateScheduler();
            await NavigateDashboardAsync();
            if (closing || IsDisposed) return;
            startup.Hide();
            dashboard.Focus();
        }
        catch (WebView2RuntimeNotFoundException)
        {
            ShowStartupError("Install Microsoft Edge WebView2 Evergreen Runtime (x64), then open Parking Business again.");
        }
        catch (DllNotFoundException)
        {
            ShowStartupError("A required Parking Business component is missing. Reinstall Parking Business.");
        }
        catch (SocketException error)
        {
            // A port already taken gets its own message; other socket errors show their text.
            ShowStartupError(error.SocketErrorCode == SocketError.AddressAlreadyInUse
                ? "The Parking Business port is in use. Close the other Parking Business window, then try again."
                : error.Message);
        }
        catch (Exception error)
        {
            ShowStartupError(error.Message);
        }
    }

    /// <summary>
    /// The access key goes in the fragment of the address. When the service returns a bootstrap
    /// value, a document-created script stores it in localStorage, or removes the entry if the
    /// value is an empty string, and the script is removed after that one navigation.
    /// </summary>
    private async Task NavigateDashboardAsync()
    {
        CoreWebView2 view = dashboard.CoreWebView2;
        string address = appOrigin.AbsoluteUri + "#key=" + service.AccessKey;
        string bootstrap = service.PrepareDesktopLicenseBootstrap();
        if (bootstrap != null)
        {
            JavaScriptSerializer json = AppService.Json();
            // A fresh random token is put in the fragment. The script acts only in the top frame,
            // at the app origin's root path, with that exact token, so other documents created in
            // the view skip it.
            string restore = Guid.NewGuid().ToString("N");
            // GetLeftPart(Authority) gives the scheme, host and port with no trailing slash, which
            // is the form location.origin takes.
            string expectedOrigin = json.Serialize(appOrigin.GetLeftPart(UriPartial.Authority));
            string store = bootstrap.Length == 0
                ? "localStorage.removeItem('braranix-hourly-license');"
                : "localStorage.setItem('braranix-hourly-license'," + json.Serialize(bootstrap) + ");";
            string script = "if(window===window.top && location.origin===" + expectedOrigin + " && location.pathname==='/'"
                            + " && new URLSearchParams(location.hash.slice(1)).get('desktopRestore')==="
                            + json.Serialize(restore) + "){try{" + store + "}catch(e){}}";
            string scriptId = await view.AddScriptToExecuteOnDocumentCreatedAsync(script);
            if (closing || IsDisposed) return;
            address += "&desktopRestore=" + restore;
            // Both handlers are attached before Navigate so the start is not missed. Until the id
            // is captured it stays null, so the completion handler ignores every other navigation.
            ulong? restoreNavigation = null;
            EventHandler<CoreWebView2NavigationStartingEventArgs> started = null;
            started = delegate(object sender, CoreWebView2NavigationStartingEventArgs args)
            {
                if (args.Uri != address) return;
                restoreNavigation = args.NavigationId;
                view.NavigationStarting -= started;
            };
            view.NavigationStarting += started;
            EventHandler<CoreWebView2NavigationCompletedEventArgs> cleanup = null;
            cleanup = delegate(object sender, CoreWebView2NavigationCompletedEventArgs args)
            {
                if (args.NavigationId != restoreNavigation) return;
                view.NavigationCompleted -= cleanup;
                // Removing the script after the restore navigation stops later page loads from
                // running it again.
                if (!closing && !IsDisposed) view.RemoveScriptToExecuteOnDocumentCreated(scriptId);
            };
            view.NavigationCompleted += cleanup;
        }
        view.Navigate(address);
    }

    /// <summary>
    /// The service is disposed first, so a service that started partway does not keep running
    /// behind the error.
    /// </summary>
    private void ShowStartupError(string message)
    {
        if (closing || IsDisposed) return;
        StopService();
        startup.Text = "Parking Business could not open." + Environment.NewLine + Environment.NewLine + message;
        startup.BringToFront();
        startup.Show();
    }

    private bool IsAppAddress(string address)
    {
        Uri uri;
        return Uri.TryCreate(address, UriKind.Absolute, out uri) && uri.Scheme == appOrigin.Scheme
               && uri.Host == appOrigin.Host && uri.Port == appOrigin.Port && string.IsNullOrEmpty(uri.UserInfo);
    }

    /// <summary>
    /// about:blank and blob URLs made by the app origin count as local; ConfigureView allows them
    /// only in popups.
    /// </summary>
    private bool IsLocalDocument(string address)
    {
        return string.Equals(address, "about:blank", StringComparison.OrdinalIgnoreCase)
               || (address != null && address.StartsWith("blob:" + appOrigin.AbsoluteUri, StringComparison.Ordinal));
    }

    private bool IsCapacityDisplay(string address)
    {
        // Because of short-circuit evaluation, new Uri only runs after TryCreate has already
        // succeeded.
        return IsAppAddress(address) && new Uri(address).AbsolutePath == "/capacity-display.html";
    }

    private Form CreateCapacityPopup()
    {
        Screen owner = Screen.FromControl(this);
        // Takes the first screen other than the main window's, falling back to the same screen,
        // and the form covers that screen's whole bounds.
        Screen displayScreen = Array.Find(Screen.AllScreens, delegate(Screen screen) { return screen.DeviceName != owner.DeviceName; }) ?? owner;
        return new Form
        {
            Text = "Parking Business",
            StartPosition = FormStartPosition.Manual,
            FormBorderStyle = FormBorderStyle.None,
            ShowInTaskbar = false,
            TopMost = true,
            Bounds = displayScreen.Bounds,
            BackColor = Color.FromArgb(16, 38, 68),
            Icon = Icon
        };
    }

    /// <summary>
    /// Shared by the main view and every popup: navigation is cancelled unless it targets the app
    /// origin, or a local document in a popup. Both kinds of view route new windows through
    /// OpenLocalPopup.
    /// </summary>
    private void ConfigureView(CoreWebView2 view, bool isPopup)
    {
        view.Settings.AreHostObjectsAllowed = false;
        view.Settings.AreDevToolsEnabled = false;
        view.Settings.IsWebMessageEnabled = false;
        view.Settings.IsPasswordAutosaveEnabled = false;
        view.Settings.IsGeneralAutofillEnabled = false;
        view.NavigationStarting += delegate(object sender, CoreWebView2NavigationStartingEventArgs args)
        {
            if (IsAppAddress(args.Uri) || (isPopup && IsLocalDocument(args.Uri))) return;
            args.Cancel = true;
        };
        view.NewWindowRequested += OpenLocalPopup;
    }

    /// <summary>
    /// Requests for foreign addresses are always blocked in WebView2. Such an address goes to the
    /// default browser only if it came from a user action in the main view while that view shows
    /// the app, and the service approves it.
    /// </summary>
    private async void OpenLocalPopup(object sender, CoreWebView2NewWindowRequestedEventArgs args)
    {
        if (closing || IsDisposed) { args.Handled = true; return; }
        if (!IsAppAddress(args.Uri) && !IsLocalDocument(args.Uri))
        {
            args.Handled = true;
            Uri portal;
            if (sender == dashboard.CoreWebView2 && args.IsUserInitiated && IsAppAddress(dashboard.CoreWebView2.Source)
                && service != null && Uri.TryCreate(args.Uri, UriKind.Absolute, out portal) && service.CanOpenOnlineReportPortal(portal))
            {
                try { Process.Start(new ProcessStartInfo(portal.AbsoluteUri) { UseShellExecute = true }); }
                catch (Win32Exception)
                {
                    MessageBox.Show(this, "Could not open the online portal. Copy the address from Online Access to open it.",
                        Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            return;
        }
        bool capacityWindow = IsCapacityDisplay(args.Uri);
        // Only one capacity display is kept; a second request focuses the existing one.
        if (capacityWindow && capacityPopup != null && !capacityPopup.IsDisposed) { capacityPopup.Activate(); args.Handled = true; return; }
        // The deferral holds the request open during the await; the finally block always completes
        // it.
        CoreWebView2Deferral deferral = args.GetDeferral();
        Form popup = null;
        try
        {
            popup = capacityWindow ? CreateCapacityPopup() : new Form { Text = "Parking Business", StartPosition = FormStartPosition.CenterParent, Width = 1000, Height = 700, Icon = Icon };
            WebView2 view = new WebView2 { Dock = DockStyle.Fill };
            popup.Controls.Add(view);
            if (capacityWindow)
            {
                capacityPopup = popup;
                // The field is cleared only if it still refers to this popup, so a newer one is
                // not forgotten.
                popup.FormClosed += delegate { if (capacityPopup == popup) capacityPopup = null; };
                view.DefaultBackgroundColor = popup.BackColor;
                popup.Show();
            }
            else popup.Show(this);
            // Using the same environment gives the popup the main view's profile. Assigning
            // NewWindow below loads the requested document into it.
            await view.EnsureCoreWebView2Async(environment);
            // If anything closed meanwhile, the request is marked handled with no new window, so
            // nothing opens.
            if (closing || IsDisposed || popup.IsDisposed) { args.Handled = true; if (!popup.IsDisposed) popup.Close(); return; }
            ConfigureView(view.CoreWebView2, true);
            // A page calling window.close() closes the hosting form.
            view.CoreWebView2.WindowCloseRequested += delegate { popup.Close(); };
            args.NewWindow = view.CoreWebView2;
            args.Handled = true;
        }
        catch
        {
            args.Handled = true;
            if (popup != null && !popup.IsDisposed) popup.Close();
        }
        finally { deferral.Complete(); }
    }

    /// <summary>
    /// May be called from any thread. BeginInvoke posts Close to the UI thread, and an
    /// InvalidOperationException from a handle lost after the check is ignored.
    /// </summary>
    private void RequestClose()
    {
        if (closing || IsDisposed || !IsHandleCreated) return;
        try { BeginInvoke(new Action(Close)); }
        catch (InvalidOperationException) { }
    }

    private void StopService()
    {
        // The field is cleared before disposal, so a second call finds null and does nothing.
        AppService old = service;
        service = null;
        if (old != null) old.Dispose();
    }

    protected override void OnFormClosing(FormClosingEventArgs args)
    {
        base.OnFormClosing(args);
        // The flag is set only when no handler cancelled the close.
        if (!args.Cancel) closing = true;
    }

    protected override void OnFormClosed(FormClosedEventArgs args)
    {
        try
        {
            // The capacity display has no owner, so it does not close along with the main form and
            // is closed here.
            if (capacityPopup != null) capacityPopup.Close();
            StopService();
        }
        finally { base.OnFormClosed(args); }
    }
}
