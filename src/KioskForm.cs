/*
 * Hosts one locked-down embedded browser page in a maximized window, with a cover panel over it
 * while the page is loading or failing, a tray menu and a global hotkey that both open the modal
 * admin dialog. The constructor builds the controls, and the Load event starts the browser
 * asynchronously; the browser handlers are attached before the first Navigate, so even the home
 * page passes the navigation filter. Page loads, tray items, the retry button, the timer and the
 * admin choices all end in Retry, which navigates home again. A failed load shows the cover and
 * arms the timer, and a successful one hides it and stops the timer.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

// Form: Time Card in its own browser, a small cover page while it has not
// connected, a tray icon, and a hidden Ctrl+Shift+F12 key into the admin panel.
internal sealed class KioskForm : Form {
  const int HotKeyId = 0x5550;
  const int WmHotKey = 0x0312;
  const uint ModControl = 0x0002;
  const uint ModShift = 0x0004;
  const uint VkF12 = 0x7B;

  readonly Station station;
  readonly string bridgeError;
  readonly WebView2 web;
  readonly Panel cover;
  readonly Label coverTitle, coverText;
  readonly Button coverRetry;
  readonly NotifyIcon tray;
  readonly System.Windows.Forms.Timer retryTimer;
  /// <summary>
  /// Set only by Quit, just before it calls Close, so that the FormClosing handler lets that close
  /// through.
  /// </summary>
  bool leaving;
  /// <summary>
  /// Stays ExitRestart unless Quit sets another code; the admin Exit choice gives ExitByAdmin and a
  /// browser process exit gives ExitRestart.
  /// </summary>
  internal int ExitCode = KioskApp.ExitRestart;

  [System.Runtime.InteropServices.DllImport("user32.dll")]
  static extern bool RegisterHotKey(IntPtr hWnd, int id, uint modifiers, uint key);

  [System.Runtime.InteropServices.DllImport("user32.dll")]
  static extern bool UnregisterHotKey(IntPtr hWnd, int id);

  public KioskForm(Station station, string bridgeError) {
    this.station = station;
    this.bridgeError = bridgeError;
    Text = "TalveRel";
    Icon = KioskApp.AppIcon();
    BackColor = System.Drawing.ColorTranslator.FromHtml("#f4faff");
    ApplyWindowMode();
    StartPosition = FormStartPosition.CenterScreen;
    MinimumSize = new System.Drawing.Size(800, 560);
    KeyPreview = true;

    // Added before the cover, so the cover, which is brought to the front, hides the page until a
    // load succeeds.
    web = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = System.Drawing.ColorTranslator.FromHtml("#f4faff") };

    cover = new Panel { Dock = DockStyle.Fill, BackColor = System.Drawing.ColorTranslator.FromHtml("#f4faff") };
    TableLayoutPanel stack = new TableLayoutPanel { Anchor = AnchorStyles.None, AutoSize = true, ColumnCount = 1, BackColor = System.Drawing.Color.White, Padding = new Padding(40) };
    coverTitle = new Label { AutoSize = true, MaximumSize = new System.Drawing.Size(640, 0), Font = new System.Drawing.Font("Segoe UI Semibold", 22), ForeColor = System.Drawing.ColorTranslator.FromHtml("#24445b"), Text = "Opening Time Card…", Margin = new Padding(0, 0, 0, 12) };
    coverText = new Label { AutoSize = true, MaximumSize = new System.Drawing.Size(640, 0), Font = new System.Drawing.Font("Segoe UI", 13), ForeColor = System.Drawing.ColorTranslator.FromHtml("#4a5f70"), Text = "Connecting to the Dalrenor server.", Margin = new Padding(0, 0, 0, 20) };
    coverRetry = new Button { AutoSize = true, Text = "Try again now", Font = new System.Drawing.Font("Segoe UI Semibold", 13), FlatStyle = FlatStyle.Flat, BackColor = System.Drawing.ColorTranslator.FromHtml("#147eaf"), ForeColor = System.Drawing.Color.White, Padding = new Padding(18, 8, 18, 8), Visible = false };
    coverRetry.FlatAppearance.BorderSize = 0;
    coverRetry.Click += delegate { Retry(); };
    stack.Controls.Add(coverTitle);
    stack.Controls.Add(coverText);
    stack.Controls.Add(coverRetry);
    cover.Controls.Add(stack);
    // Centres the card only when the cover resizes: a 1000x700 cover with a 400x300 card gives
    // Left 300 and Top 200.
    cover.Resize += delegate { stack.Left = (cover.Width - stack.Width) / 2; stack.Top = (cover.Height - stack.Height) / 2; };

    Controls.Add(web);
    Controls.Add(cover);
    cover.BringToFront();

    // Ticks every 10000 ms, matching the ten seconds promised in the cover text; ShowCover starts
    // or stops it.
    retryTimer = new System.Windows.Forms.Timer { Interval = 10000 };
    retryTimer.Tick += delegate { Retry(); };

    ContextMenuStrip menu = new ContextMenuStrip();
    menu.Items.Add("Administrator panel", null, delegate { ShowAdmin(); });
    // Retry returns at once while the browser has not been created, so this item does nothing
    // before startup finishes.
    menu.Items.Add("Reload Time Card", null, delegate { Retry(); });
    tray = new NotifyIcon { Icon = Icon, Text = "TalveRel", ContextMenuStrip = menu, Visible = true };
    tray.DoubleClick += delegate { ShowAdmin(); };

    FormClosing += delegate(object sender, FormClosingEventArgs e) {
      // Only a user close (title bar, Alt+F4) is cancelled; Windows shutdown and other close
      // reasons still go through, and Quit sets the flag first so its own Close passes.
      if (!leaving && e.CloseReason == CloseReason.UserClosing) e.Cancel = true;
    };
    Load += async delegate { await StartBrowser(); };
  }

  protected override void OnHandleCreated(EventArgs e) {
    base.OnHandleCreated(e);
    // Registers system-wide Ctrl+Shift+F12 against this window; it runs on each handle creation
    // and pairs with the unregister in OnHandleDestroyed.
    RegisterHotKey(Handle, HotKeyId, ModControl | ModShift, VkF12);
  }

  protected override void OnHandleDestroyed(EventArgs e) {
    UnregisterHotKey(Handle, HotKeyId);
    base.OnHandleDestroyed(e);
  }

  protected override void WndProc(ref Message m) {
    // For a hotkey message WParam carries the registered id; the message is consumed here instead
    // of being passed to the base handler.
    if (m.Msg == WmHotKey && m.WParam.ToInt32() == HotKeyId) { ShowAdmin(); return; }
    base.WndProc(ref m);
  }

  async System.Threading.Tasks.Task StartBrowser() {
    try {
      CoreWebView2EnvironmentOptions options = new CoreWebView2EnvironmentOptions("--disable-features=msSmartScreenProtection");
      // A null browser folder selects the installed WebView2 runtime, and the profile data is kept
      // in a WebView2 folder under the app root.
      CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(KioskApp.AppRoot, "WebView2"), options);
      await web.EnsureCoreWebView2Async(env);
    } catch (Microsoft.Web.WebView2.Core.WebView2RuntimeNotFoundException) {
      // This cover has no retry button and stops the timer, because navigating again cannot help
      // without the runtime.
      ShowCover("Microsoft Edge WebView2 is missing", "Install the Microsoft Edge WebView2 Runtime on this computer, then restart it.", false);
      return;
    } catch (Exception exc) {
      KioskApp.Log("Browser could not start: " + exc.Message);
      ShowCover("Time Card could not open", "Restart the computer. If this keeps happening, ask the administrator.", false);
      return;
    }
    CoreWebView2 core = web.CoreWebView2;
    CoreWebView2Settings settings = core.Settings;
    // Appends an app marker to the default user agent rather than replacing it.
    settings.UserAgent = settings.UserAgent + " TalveRelApp/" + KioskApp.Version;
    settings.AreDevToolsEnabled = false;
    settings.AreDefaultContextMenusEnabled = false;
    settings.IsStatusBarEnabled = false;
    settings.IsZoomControlEnabled = false;
    settings.IsPasswordAutosaveEnabled = false;
    settings.IsGeneralAutofillEnabled = false;
    settings.AreHostObjectsAllowed = false;
    // Runs in every page before the site's own code: identifies the kiosk to the page and
    // marks the document with the app-shell class.
    await core.AddScriptToExecuteOnDocumentCreatedAsync("(function(){try{Object.defineProperty(window,'talveRelApp',{value:true});}catch(e){}var mark=function(){var d=document.documentElement;if(d)d.classList.add('app-shell');};mark();document.addEventListener('readystatechange',mark);})();");
    // Top-level navigations that KioskApp.IsTrusted rejects are cancelled and logged; the cancel
    // later arrives in NavigationCompleted as OperationCanceled.
    core.NavigationStarting += delegate(object sender, CoreWebView2NavigationStartingEventArgs e) {
      if (!KioskApp.IsTrusted(e.Uri)) { e.Cancel = true; KioskApp.Log("Blocked navigation to " + e.Uri); }
    };
    core.FrameNavigationStarting += delegate(object sender, CoreWebView2NavigationStartingEventArgs e) {
      // Frames also accept addresses starting with the maps prefix (compared without regard to
      // case), so a map can be embedded in a trusted page.
      if (!KioskApp.IsTrusted(e.Uri) && !e.Uri.StartsWith("https://www.google.com/maps", StringComparison.OrdinalIgnoreCase)) e.Cancel = true;
    };
    // Popups are always suppressed; a trusted target replaces the current page instead of opening
    // a window.
    core.NewWindowRequested += delegate(object sender, CoreWebView2NewWindowRequestedEventArgs e) { e.Handled = true; if (KioskApp.IsTrusted(e.Uri)) core.Navigate(e.Uri); };
    core.DownloadStarting += delegate(object sender, CoreWebView2DownloadStartingEventArgs e) { e.Cancel = true; };
    core.PermissionRequested += delegate(object sender, CoreWebView2PermissionRequestedEventArgs e) {
      bool trusted = KioskApp.IsTrusted(e.Uri);
      bool risky = e.PermissionKind == CoreWebView2PermissionKind.Camera
                || e.PermissionKind == CoreWebView2PermissionKind.Microphone
                || e.PermissionKind == CoreWebView2PermissionKind.Geolocation;
      // Allowed only when the origin is trusted and the kind is not camera, microphone or
      // geolocation; for example, camera on a trusted page is still denied.
      e.State = trusted && !risky ? CoreWebView2PermissionState.Allow : CoreWebView2PermissionState.Deny;
    };
    core.NavigationCompleted += delegate(object sender, CoreWebView2NavigationCompletedEventArgs e) {
      if (e.IsSuccess) { HideCover(); return; }
      // Cancelled navigations, whether blocked above or replaced by a newer Navigate, leave the
      // cover as it is.
      if (e.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled) return;
      KioskApp.Log("Page did not load: " + e.WebErrorStatus);
      ShowCover("No connection to the Dalrenor server", "Check the internet connection. Time Card tries again every 10 seconds.", true);
    };
    core.ProcessFailed += delegate(object sender, CoreWebView2ProcessFailedEventArgs e) {
      KioskApp.Log("Browser process failed: " + e.ProcessFailedKind);
      // A browser process that has exited closes the form with the restart code; other failure
      // kinds only reload the home page.
      if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.BrowserProcessExited) Quit(KioskApp.ExitRestart); else Retry();
    };
    // The bridge error only adds a log line here; it is passed on to the admin dialog.
    if (bridgeError != null) KioskApp.Log("Opening without the scanner connection.");
    core.Navigate(KioskApp.Home);
  }

  void ShowCover(string title, string text, bool retry) {
    coverTitle.Text = title; coverText.Text = text; coverRetry.Visible = retry;
    cover.Visible = true; cover.BringToFront();
    // Only covers that offer a retry keep the timer running, so an unrecoverable startup error
    // never triggers reloads.
    if (retry) retryTimer.Start(); else retryTimer.Stop();
  }

  void HideCover() { retryTimer.Stop(); cover.Visible = false; }

  void Retry() {
    if (web.CoreWebView2 == null) return;
    // Only the body text changes; the title of the earlier failure stays until the outcome of the
    // load replaces or hides the cover.
    coverText.Text = "Connecting to the Dalrenor server…";
    web.CoreWebView2.Navigate(KioskApp.Home);
  }

  void ShowAdmin() {
    using (AdminPanel panel = new AdminPanel(station, bridgeError)) {
      // A minimized window is brought back first so that the modal dialog has a visible owner.
      if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Maximized;
      panel.ShowDialog(this);
      switch (panel.Choice) {
        case AdminPanel.Action.Reload: Retry(); break;
        case AdminPanel.Action.Setup:
          // Skipped if the browser never started; the setup flag is appended to the home address
          // as a query string.
          if (web.CoreWebView2 != null) web.CoreWebView2.Navigate(KioskApp.Home + "?setup=1");
          break;
        // Toggles the shared full-screen flag and applies it to the window straight away.
        case AdminPanel.Action.Window: KioskApp.FullScreen = !KioskApp.FullScreen; ApplyWindowMode(); break;
        case AdminPanel.Action.Exit: Quit(KioskApp.ExitByAdmin); break;
        default: break;
      }
    }
  }

  /// <summary>
  /// Full screen is a borderless maximized window; window mode is a sizable maximized one. The
  /// window is restored first so that maximizing again fits the new border.
  /// </summary>
  void ApplyWindowMode() {
    WindowState = FormWindowState.Normal;
    FormBorderStyle = KioskApp.FullScreen ? FormBorderStyle.None : FormBorderStyle.Sizable;
    WindowState = FormWindowState.Maximized;
  }

  void Quit(int code) { ExitCode = code; leaving = true; Close(); }

  protected override void Dispose(bool disposing) {
    if (disposing) {
      // The icon is hidden before disposal, so it does not remain in the notification area after
      // the form goes away.
      if (tray != null) { tray.Visible = false; tray.Dispose(); }
      if (retryTimer != null) retryTimer.Dispose();
    }
    base.Dispose(disposing);
  }
}
