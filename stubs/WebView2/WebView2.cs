// Stand-in for Microsoft.Web.WebView2 (the Edge WebView2 control and its Core API), which needs the
// Edge runtime and can't be had off Windows. It holds only the members Host uses. It renders nothing:
// the control shows the address it last navigated to; Navigate raises NavigationStarting, which a
// handler may cancel, then sets Source and raises NavigationCompleted.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public class WebView2RuntimeNotFoundException : Exception { }
    // Named only by using aliases in src/Program.cs.
    public enum CoreWebView2PermissionKind { }
    public enum CoreWebView2PermissionState { }

    public class CoreWebView2Environment
    {
        /// <summary>
        /// Both folder arguments are ignored. WebView2 uses them to pick the browser runtime and
        /// the user data folder.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null)
        {
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2Settings
    {
        /// <summary>
        /// All five settings start false here. In WebView2, host objects, DevTools, web messages
        /// and general autofill start enabled.
        /// </summary>
        public bool AreHostObjectsAllowed { get; set; }
        public bool AreDevToolsEnabled { get; set; }
        public bool IsWebMessageEnabled { get; set; }
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri, ulong id) { Uri = uri; NavigationId = id; }
        public string Uri { get; }
        public ulong NavigationId { get; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(ulong id) { NavigationId = id; }
        public ulong NavigationId { get; }
    }

    public class CoreWebView2Deferral
    {
        public void Complete() { }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool IsUserInitiated { get; internal set; }
        public bool Handled { get; set; }
        public CoreWebView2 NewWindow { get; set; }
        public CoreWebView2Deferral GetDeferral() { return new CoreWebView2Deferral(); }
    }

    public class CoreWebView2
    {
        readonly Control owner;
        readonly Dictionary<string, string> scripts = new Dictionary<string, string>();
        ulong navigations;
        internal CoreWebView2(Control owner) { this.owner = owner; }
        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public string Source { get; private set; }
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        /// <summary>
        /// Nothing in this stub raises NewWindowRequested or WindowCloseRequested.
        /// </summary>
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<object> WindowCloseRequested;

        /// <summary>
        /// The script is only kept in the dictionary and never run. WebView2 runs it in every new
        /// document.
        /// </summary>
        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            string id = Guid.NewGuid().ToString();
            scripts[id] = javaScript;
            return Task.FromResult(id);
        }

        public void RemoveScriptToExecuteOnDocumentCreated(string id) { scripts.Remove(id); }

        public void Navigate(string uri)
        {
            var starting = new CoreWebView2NavigationStartingEventArgs(uri, ++navigations);
            NavigationStarting?.Invoke(this, starting);
            if (starting.Cancel) return;
            Source = uri;
            owner.Text = uri;
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(starting.NavigationId));
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : Label
    {
        public CoreWebView2 CoreWebView2 { get; private set; }
        public Color DefaultBackgroundColor { get { return BackColor; } set { BackColor = value; } }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this);
            return Task.CompletedTask;
        }
    }
}
