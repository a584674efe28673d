// Stand-in for the Edge WebView2 runtime and its WinForms control (Microsoft.Web.WebView2), used off
// Windows, where the runtime (a renderer) is missing and the package's control needs user32 and
// WebView2Loader.dll. Only the members KioskForm uses. Navigate raises NavigationStarting, fetches the
// address over HTTP off the UI thread and raises NavigationCompleted on the UI thread. It renders nothing.
using System;
using System.Drawing;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2PermissionKind { UnknownPermission, Microphone, Camera, Geolocation }
    public enum CoreWebView2PermissionState { Default, Allow, Deny }
    public enum CoreWebView2ProcessFailedKind { BrowserProcessExited, RenderProcessExited }
    public enum CoreWebView2WebErrorStatus { Unknown, CertificateIsInvalid, Timeout, CannotConnect, HostNameNotResolved, OperationCanceled }

    public class WebView2RuntimeNotFoundException : Exception { }

    public class CoreWebView2EnvironmentOptions
    {
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments) { }
    }

    public class CoreWebView2Environment
    {
        /// <summary>
        /// All three arguments are ignored and this never fails. The real CreateAsync throws
        /// WebView2RuntimeNotFoundException when no runtime is installed.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder, CoreWebView2EnvironmentOptions options)
        {
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2Settings
    {
        public string UserAgent { get; set; } = "Mozilla/5.0 (X11; Linux x86_64) WebView2-stand-in";
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; } = true;
        public bool AreHostObjectsAllowed { get; set; } = true;
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; internal set; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; internal set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2DownloadStartingEventArgs : EventArgs
    {
        public bool Cancel { get; set; }
    }

    public class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public CoreWebView2PermissionKind PermissionKind { get; internal set; }
        public CoreWebView2PermissionState State { get; set; }
    }

    public class CoreWebView2ProcessFailedEventArgs : EventArgs
    {
        public CoreWebView2ProcessFailedKind ProcessFailedKind { get; internal set; }
    }

    public class CoreWebView2
    {
        readonly Control owner;
        int navigation, scripts;

        internal CoreWebView2(Control owner) { this.owner = owner; Settings = new CoreWebView2Settings(); }

        public CoreWebView2Settings Settings { get; private set; }

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        /// <summary>
        /// Only NavigationStarting and NavigationCompleted are ever raised here. The remaining
        /// events can be subscribed to but never fire, unlike in the real control.
        /// </summary>
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> FrameNavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;

        /// <summary>
        /// The script is never run on any page; only a counter-based id comes back. The real method
        /// injects the script into every new document.
        /// </summary>
        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            return Task.FromResult(Interlocked.Increment(ref scripts).ToString());
        }

        /// <summary>A newer Navigate replaces an older one, which then completes as OperationCanceled.</summary>
        public void Navigate(string uri)
        {
            int id = Interlocked.Increment(ref navigation);
            var starting = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            NavigationStarting?.Invoke(this, starting);
            if (starting.Cancel) { Complete(id, CoreWebView2WebErrorStatus.OperationCanceled); return; }
            string agent = Settings.UserAgent;
            ThreadPool.QueueUserWorkItem(delegate {
                CoreWebView2WebErrorStatus? error = null;
                try {
                    var request = (HttpWebRequest)WebRequest.Create(uri);
                    request.UserAgent = agent;
                    request.Timeout = 30000;
                    using (request.GetResponse()) { }
                } catch (WebException ex) {
                    error = Status(ex.Status);
                } catch (Exception) {
                    error = CoreWebView2WebErrorStatus.Unknown;
                }
                Complete(id, error);
            });
        }

        void Complete(int id, CoreWebView2WebErrorStatus? error)
        {
            owner.BeginInvoke((MethodInvoker)delegate {
                if (id != navigation) error = CoreWebView2WebErrorStatus.OperationCanceled;
                NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs {
                    IsSuccess = error == null, WebErrorStatus = error ?? CoreWebView2WebErrorStatus.Unknown });
            });
        }

        static CoreWebView2WebErrorStatus Status(WebExceptionStatus status)
        {
            switch (status) {
                case WebExceptionStatus.NameResolutionFailure: return CoreWebView2WebErrorStatus.HostNameNotResolved;
                case WebExceptionStatus.ConnectFailure: return CoreWebView2WebErrorStatus.CannotConnect;
                case WebExceptionStatus.Timeout: return CoreWebView2WebErrorStatus.Timeout;
                case WebExceptionStatus.TrustFailure: return CoreWebView2WebErrorStatus.CertificateIsInvalid;
                default: return CoreWebView2WebErrorStatus.Unknown;
            }
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : Control
    {
        public Color DefaultBackgroundColor { get; set; } = Color.White;
        public CoreWebView2 CoreWebView2 { get; private set; }

        /// <summary>
        /// The environment argument is ignored. The real method starts a browser process and fails
        /// without a runtime, whereas this one completes at once.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this);
            return Task.FromResult(0);
        }
    }
}
