/*
 * Code-behind for the tray window, which shows the local service's protection status and handles
 * device registration, pause/resume, refresh and deregistration, all as requests over the IPC
 * client. A 2-second poll timer calls RefreshStatusAsync, which either renders the returned status
 * through Apply or falls back to ShowOffline. The shared _busy flag keeps a poll from repainting
 * over an operation in progress, so each handler clears it before its own final status refresh.
 * Browser sign-in is one-shot: OnProviderLogin arms _oidcFlowActive and a 5-minute timeout, and
 * OnDeepLink accepts a handoff code only while that flag is set.
 */
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Controls.Primitives;
using BelroRix.Core.Backend;
using BelroRix.Ipc;

namespace BelroRix.Tray;

public partial class MainWindow : Window
{
    // Font Awesome (Solid) codepoints.
    private static readonly string FaShield  = char.ConvertFromUtf32(0xF3ED); // fa-shield-halved
    private static readonly string FaSpinner = char.ConvertFromUtf32(0xF110);
    private static readonly string FaWarning = char.ConvertFromUtf32(0xF071);
    private static readonly string FaPause   = char.ConvertFromUtf32(0xF04C);
    private static readonly string FaPlay    = char.ConvertFromUtf32(0xF04B);
    private static readonly string FaCheck   = char.ConvertFromUtf32(0xF058);

    /// <summary>
    /// One IPC client, created with the window, carries every status and command request.
    /// </summary>
    private readonly IpcClient _ipc = new();
    private readonly INativeAuthClient _nativeAuth = new NativeAuthClient();
    private readonly System.Windows.Threading.DispatcherTimer _poll;
    private readonly System.Windows.Threading.DispatcherTimer _oidcTimeout;
    private readonly ProviderListLoader _providerLoader;
    /// <summary>
    /// Mirrors the last ProtectionEnabled value seen; OnToggle uses it to choose between the
    /// Disable and Enable commands and to label the toggle button.
    /// </summary>
    private bool _isActive;
    /// <summary>
    /// Set while a user-triggered command is in flight; RefreshStatusAsync and the other handlers
    /// return early while it is true, so poll ticks can't overwrite the "switching" display.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// True only between a successful sign-in launch and either the matching deep link or the
    /// 5-minute timeout; deep links arriving outside that window are dropped.
    /// </summary>
    private bool _oidcFlowActive;
    private readonly System.Windows.Threading.DispatcherTimer _serverEditDebounce;
    /// <summary>
    /// Starts at MinValue, so the first RequestBackendRefresh call always passes the 10-second
    /// throttle.
    /// </summary>
    private DateTime _lastBackendRefresh = DateTime.MinValue;

    // InformationalVersion may carry a "+<build metadata>" suffix; strip it.
    private static readonly string AppVersion = ResolveAppVersion();
    private static string ResolveAppVersion()
    {
        var asm = System.Reflection.Assembly.GetExecutingAssembly();
        var info = asm.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(info))
        {
            var plus = info.IndexOf('+');
            // Keeps only the text before the first '+', e.g. "1.4.0+a1b2c" becomes "v1.4.0";
            // without a '+' the whole string is used.
            return "v" + (plus >= 0 ? info[..plus] : info);
        }
        // Falls back to the assembly version, or "v?" when even that is missing.
        return "v" + (asm.GetName().Version?.ToString() ?? "?");
    }

    public MainWindow()
    {
        InitializeComponent();
        InfoVersion.Text = AppVersion;

        _poll = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        // Each tick is an independent async refresh; overlap is limited only by the _busy check
        // inside RefreshStatusAsync.
        _poll.Tick += async (_, _) => await RefreshStatusAsync();

        _oidcTimeout = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMinutes(5) };
        _oidcTimeout.Tick += OnOidcTimeout;
        _providerLoader = new ProviderListLoader(_nativeAuth);

        // Debounce the custom-server box so the provider list isn't reloaded
        // on every keystroke.
        _serverEditDebounce = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(750)
        };
        _serverEditDebounce.Tick += (_, _) =>
        {
            _serverEditDebounce.Stop();
            ReloadProvidersIfServerChanged();
        };

        // Polling starts once the window has loaded, and one refresh runs immediately so the first
        // status doesn't wait a full 2-second interval.
        Loaded += async (_, _) => { _poll.Start(); await RefreshStatusAsync(); };

        TitleBar.MouseLeftButtonDown += (_, _) =>
        {
            // DragMove throws when the left button is no longer down by the time it runs; the
            // empty catch ignores that case.
            try { DragMove(); } catch { }
        };

        App.DeepLinkReceived += OnDeepLink;
        // Provider discovery starts during construction, before the window is shown; failures are
        // only logged inside LoadProvidersAsync.
        _ = LoadProvidersAsync();
    }

    /// <summary>Asks the service to refresh from the backend, at most once every 10 seconds.</summary>
    public void RequestBackendRefresh()
    {
        var now = DateTime.UtcNow;
        // Example: calls at 0 s and 4 s send one request; a call at 12 s sends another. Throttled
        // calls return without doing anything.
        if (now - _lastBackendRefresh < TimeSpan.FromSeconds(10)) return;
        _lastBackendRefresh = now;
        // Fire-and-forget: the poll timer picks up the result.
        _ = Task.Run(async () =>
        {
            // Runs on a thread-pool thread and touches no UI, so only failures are logged here.
            try { await _ipc.SendAsync(new IpcRequest(IpcCommand.Refresh)); }
            catch (Exception ex) { TrayLog.Error("refresh-on-open failed", ex); }
        });
    }

    private async Task RefreshStatusAsync()
    {
        // Skipped while a command is running, so the command's interim display stays on screen
        // until its handler refreshes.
        if (_busy) return;
        try
        {
            var response = await _ipc.SendAsync(new IpcRequest(IpcCommand.GetStatus));
            // Only an OK response that carries a status is rendered; an OK without status counts
            // as offline.
            if (response is { Ok: true, Status: { } s })
            {
                Apply(s);
            }
            else
            {
                // Uses the service's error text when there is one, otherwise a generic message.
                ShowOffline(response?.Error ?? "Service unavailable");
            }
        }
        catch (Exception ex)
        {
            ShowOffline(ex.Message);
        }
    }

    private void Apply(StatusDto s)
    {
        // An unregistered device gets only the registration view; the return below leaves the
        // device fields and toggle from any earlier status untouched.
        if (!s.Registered)
        {
            MainView.Visibility = Visibility.Collapsed;
            InfoButton.Visibility = Visibility.Collapsed;
            RegistrationView.Visibility = Visibility.Visible;
            if (!string.IsNullOrWhiteSpace(s.AuxMessage))
            {
                RegAux.Text = s.AuxMessage;
                RegAux.Foreground = (SolidColorBrush)FindResource("Amber");
            }
            else
            {
                RegAux.Text = "Enter your registration code to continue.";
                RegAux.Foreground = (SolidColorBrush)FindResource("TextSecondary");
            }
            // Retry provider discovery when entering registration view.
            if (ProviderPanel.Visibility != Visibility.Visible)
                _ = LoadProvidersAsync();
            return;
        }

        RegistrationView.Visibility = Visibility.Collapsed;
        MainView.Visibility = Visibility.Visible;
        InfoButton.Visibility = Visibility.Visible;
        _isActive = s.ProtectionEnabled;

        // The branches are checked in order, so a disabled protection flag wins over every State
        // value, and VpnActive is only consulted when State matches none of the named states.
        if (!s.ProtectionEnabled)
        {
            SetOrb("Red", FaPause, spin: false, pulse: false);
            // The policy view explains why protection is paused.
            StatusText.Text = AppPolicyView.Headline(s);
            AuxText.Text = AppPolicyView.SubText(s);
        }
        else if (s.State == "AwaitingAssignment")
        {
            SetOrb("Red", FaWarning, spin: false, pulse: false);
            StatusText.Text = "Waiting for activation";
            AuxText.Text = string.IsNullOrWhiteSpace(s.AuxMessage)
                ? "Your device is registered but hasn't been assigned. Contact your admin."
                : s.AuxMessage!;
        }
        else if (s.State == "Active"
                 || s.State == "Inactive" && s.ProtectedInterfaces.Count > 0)
        {
            SetOrb("Green", FaShield, spin: false, pulse: true);
            StatusText.Text = "Protected";
            AuxText.Text = s.AuxMessage ?? "";
        }
        else if (s.State == "InternalNetwork")
        {
            SetOrb("Green", FaCheck, spin: false, pulse: false);
            StatusText.Text = "Internal network";
            AuxText.Text = "On an internal network — DoH not needed.";
        }
        else if (s.State == "Offline")
        {
            SetOrb("Red", FaWarning, spin: false, pulse: false);
            StatusText.Text = "No network";
            AuxText.Text = "No network connection — protection resumes automatically when you're back online.";
        }
        else if (s.State == "Registered")
        {
            SetOrb("Green", FaSpinner, spin: true, pulse: false);
            StatusText.Text = "Connecting…";
            AuxText.Text = "Setting up your DoH server.";
        }
        else if (s.VpnActive)
        {
            SetOrb("Green", FaShield, spin: false, pulse: true);
            StatusText.Text = "On";
            AuxText.Text = "VPN is handling DNS while it's active. DoH resumes after VPN.";
        }
        else
        {
            SetOrb("Green", FaSpinner, spin: true, pulse: false);
            StatusText.Text = "Connecting…";
            AuxText.Text = string.IsNullOrWhiteSpace(s.ConnectionIssue)
                ? "Setting up DoH. Protection stays on and connects automatically as soon as it can."
                : $"{s.ConnectionIssue} Protection stays on and connects automatically as soon as it can.";
        }

        TokenText.Text = string.IsNullOrEmpty(s.DeviceId) ? "—" : s.DeviceId;
        IfaceText.Text = s.ProtectedInterfaces.Count > 0 ? string.Join(", ", s.ProtectedInterfaces) : "None";

        // Info popup device details
        InfoPc.Text = string.IsNullOrEmpty(s.Hostname) ? "—" : s.Hostname;
        InfoMac.Text = string.IsNullOrEmpty(s.MacAddress) ? "—" : s.MacAddress;
        InfoToken.Text = string.IsNullOrEmpty(s.DeviceId) ? "—" : s.DeviceId;
        // The toggle's visibility is decided by the policy view, while its glyph and text always
        // follow _isActive.
        ToggleButton.Visibility = AppPolicyView.ShowToggle(s) ? Visibility.Visible : Visibility.Collapsed;
        ToggleGlyph.Text = _isActive ? FaPause : FaPlay;
        ToggleText.Text = _isActive ? "Pause protection" : "Resume protection";
    }

    private void ShowOffline(string reason)
    {
        RegistrationView.Visibility = Visibility.Collapsed;
        MainView.Visibility = Visibility.Visible;
        // Device details come from the status response, so the info button is hidden while none is
        // available.
        InfoButton.Visibility = Visibility.Collapsed;             // Hide info when service is offline
        SetOrb("Red", FaWarning, spin: false, pulse: false);
        StatusText.Text = "Service offline";
        AuxText.Text = reason;
        // The retry button stays available while the service is unreachable.
        ToggleButton.Visibility = Visibility.Visible;
        ToggleGlyph.Text = FaSpinner;
        ToggleText.Text = "Retry";
        _isActive = false;
    }

    /// <summary>
    /// Drives the orb (outer ring + stroke glow tint) and the inner status glyph.
    /// </summary>
    private void SetOrb(string brushKey, string faGlyph, bool spin, bool pulse)
    {
        // The key must name a SolidColorBrush resource; FindResource throws for an unknown key and
        // the cast fails for any other brush type.
        var brush = (SolidColorBrush)FindResource(brushKey);
        StatusGlyph.Text = faGlyph;
        StatusGlyph.Foreground = brush;
        OrbRing.Stroke = brush;
        // The glow keeps the brush's RGB at alpha 0x88 (136/255, about 53% opaque).
        GlowStop.Color = Color.FromArgb(0x88, brush.Color.R, brush.Color.G, brush.Color.B);
        Spin(StatusSpin, spin);
        Pulse(pulse);
    }

    private static void Spin(System.Windows.Media.RotateTransform t, bool on)
    {
        if (on)
            t.BeginAnimation(System.Windows.Media.RotateTransform.AngleProperty,
                new System.Windows.Media.Animation.DoubleAnimation(0, 360,
                    TimeSpan.FromSeconds(1)) { RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever });
        else
        {
            // Passing null removes the running animation; Angle is then reset so the glyph comes
            // to rest upright rather than at its last base value.
            t.BeginAnimation(System.Windows.Media.RotateTransform.AngleProperty, null);
            t.Angle = 0;
        }
    }

    private void Pulse(bool on)
    {
        // The glow grows from 1.0 to 1.07 scale and fades from 0.7 to 1.0 over 1.6 s, then
        // reverses, giving a 3.2 s cycle that repeats forever.
        if (on)
        {
            var ease = new System.Windows.Media.Animation.SineEase();
            var scale = new System.Windows.Media.Animation.DoubleAnimation(1.0, 1.07, TimeSpan.FromSeconds(1.6))
            {
                AutoReverse = true, RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever,
                EasingFunction = ease
            };
            GlowScale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, scale);
            GlowScale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, scale);
            var opacity = new System.Windows.Media.Animation.DoubleAnimation(0.7, 1.0, TimeSpan.FromSeconds(1.6))
            {
                AutoReverse = true, RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever,
                EasingFunction = ease
            };
            GlowEllipse.BeginAnimation(OpacityProperty, opacity);
        }
        else
        {
            // Each property gets its animation removed and its value reset, so a stopped pulse
            // leaves the glow at full size and opacity.
            GlowScale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, null); GlowScale.ScaleX = 1.0;
            GlowScale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, null); GlowScale.ScaleY = 1.0;
            GlowEllipse.BeginAnimation(OpacityProperty, null); GlowEllipse.Opacity = 1.0;
        }
    }

    private void ShowSwitching(string text)
    {
        // Only the orb and headline change; AuxText keeps whatever the last status put there.
        SetOrb("Blue", FaSpinner, spin: true, pulse: false);
        StatusText.Text = text;
    }

    private async void OnRegister(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        var code = CodeBox.Text.Trim();
        // An empty or whitespace-only code is rejected locally without contacting the service.
        if (code.Length == 0)
        {
            RegMessage.Foreground = (SolidColorBrush)FindResource("Red");
            RegMessage.Text = "Enter a registration code.";
            return;
        }
        // Read before the request so the registration goes to the custom server when one is ticked
        // and filled in; null leaves the choice to the service.
        var customServer = CustomServerOrNull();

        _busy = true;
        Spin(RegisterSpin, true);
        RegisterGlyph.Text = FaSpinner;
        RegisterText.Text = "Registering…";
        RegMessage.Foreground = (SolidColorBrush)FindResource("TextSecondary");
        RegMessage.Text = "Contacting server…";
        try
        {
            var response = await _ipc.SendAsync(new IpcRequest(IpcCommand.Register, code, customServer));
            if (response is { Ok: true })
            {
                RegMessage.Text = "";
                // Cleared before the refresh, because RefreshStatusAsync would otherwise return
                // immediately and the registered view would wait for the next poll.
                _busy = false;
                await RefreshStatusAsync();
                return;
            }
            RegMessage.Foreground = (SolidColorBrush)FindResource("Red");
            RegMessage.Text = response?.Error ?? "Registration failed.";
        }
        catch (Exception ex)
        {
            RegMessage.Foreground = (SolidColorBrush)FindResource("Red");
            RegMessage.Text = ex.Message;
        }
        finally
        {
            // Runs on every path, including the success return, and restores the Register button
            // whatever the outcome.
            _busy = false;
            Spin(RegisterSpin, false);
            RegisterGlyph.Text = FaCheck;
            RegisterText.Text = "Register";
        }
    }

    private string? CustomServerOrNull()
    {
        // Returns the trimmed custom URL only when the box is ticked and non-blank; otherwise
        // null.
        if (CustomServerCheck.IsChecked == true && CustomServerBox.Text.Trim().Length > 0)
            return CustomServerBox.Text.Trim();
        return null;
    }

    /// <summary>
    /// Resolves the server used for provider discovery and sign-in: a ticked, non-blank custom
    /// entry first, then the machine-wide registry value, then the built-in default.
    /// </summary>
    private string CurrentServerUrl()
    {
        // A custom-server entry overrides the registry default.
        var custom = CustomServerCheck.IsChecked == true ? CustomServerBox.Text.Trim() : "";
        if (custom.Length > 0) return custom;
        try
        {
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\BelroRix");
            if (key?.GetValue("BackendBaseUrl") is string v && !string.IsNullOrWhiteSpace(v)) return v;
        }
        catch (Exception ex)
        {
            // A failed registry read is logged and the default is used, so provider discovery
            // still goes ahead.
            TrayLog.Warn("registry read for BackendBaseUrl failed — using default", ex);
        }
        return BelroRix.Core.Configuration.BackendConstants.DefaultBaseUrl;
    }

    private void SetRegistrationNotice(string? text, bool isError = false)
    {
        RegMessage.Foreground = (SolidColorBrush)FindResource(isError ? "Red" : "TextSecondary");
        RegMessage.Text = text ?? "";
    }

    // --- Provider discovery ------------------------------------------------

    private async Task LoadProvidersAsync()
    {
        try
        {
            // The resolver is passed as a method group rather than a value, so the loader can
            // query the current URL itself.
            var providers = await _providerLoader.LoadAsync(CurrentServerUrl);
            // null == a superseded load (server changed); the newer load owns the UI.
            if (providers is null) return;
            ProviderButtons.ItemsSource = providers;
            // An empty list hides the panel, leaving code-only registration.
            ProviderPanel.Visibility = providers.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        catch (Exception ex)
        {
            // No panel = code-only registration. Never surfaced as an error.
            TrayLog.Error("provider list unavailable — code-only registration", ex);
        }
    }

    private void ReloadProvidersIfServerChanged()
    {
        // When the loader reports that no reload is needed, the current provider panel is left as
        // it is.
        if (!_providerLoader.NeedsReload(CurrentServerUrl()))
            return;
        // Hide immediately while the new server loads.
        ProviderButtons.ItemsSource = null;
        ProviderPanel.Visibility = Visibility.Collapsed;
        _ = LoadProvidersAsync();
    }

    private async void OnProviderLogin(object sender, RoutedEventArgs e)
    {
        if (_oidcFlowActive)
            return;

        // Each provider button carries its provider name in Tag.
        var providerName = (string)((System.Windows.FrameworkElement)sender).Tag;
        try
        {
            var native = await _nativeAuth.StartAsync(providerName, CurrentServerUrl());
            // Only absolute http or https URLs are handed to the shell; anything else throws into
            // the catch below and is never launched.
            if (!Uri.TryCreate(native.AuthUrl, UriKind.Absolute, out var authUri)
                || (authUri.Scheme != Uri.UriSchemeHttps && authUri.Scheme != Uri.UriSchemeHttp))
                throw new InvalidOperationException("Sign-in URL is not a web address.");
            // The flow is armed only after the URL passes the check and before the browser opens,
            // so a quick deep link is still accepted.
            _oidcFlowActive = true;
            _oidcTimeout.Start();
            SetRegistrationNotice("Waiting for sign-in in your browser…");
            // UseShellExecute opens the URL in the user's default browser.
            Process.Start(new ProcessStartInfo { FileName = authUri.AbsoluteUri, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // Any failure, including the browser launch, disarms the flow and its timeout so a
            // later deep link is ignored.
            _oidcFlowActive = false;
            _oidcTimeout.Stop();
            TrayLog.Error("native login start failed", ex);
            SetRegistrationNotice("Could not start sign-in — try again or use a code.", isError: true);
        }
    }

    private void OnOidcTimeout(object? sender, EventArgs e)
    {
        // After five minutes without a handoff the flow is abandoned and the waiting notice is
        // cleared.
        _oidcTimeout.Stop();
        _oidcFlowActive = false;
        SetRegistrationNotice(null);
    }

    private async void OnDeepLink(string url)
    {
        // Links that fail to parse are dropped silently, and an armed flow stays armed for a later
        // valid link.
        if (!DeepLink.TryParse(url, out var code, out var error)) return;

        // Only accept handoffs from a user-initiated OIDC flow. Anyone can send
        // such a deep link (a malicious link) — ignore it if we aren't waiting.
        if (!_oidcFlowActive)
        {
            TrayLog.Info("ignoring unsolicited deep link");
            return;
        }
        // Disarmed before the IPC call, so every flow accepts at most one handoff, successful or
        // not.
        _oidcTimeout.Stop();
        _oidcFlowActive = false;

        if (code is null)
        {
            // An error value of "provider" gets a message blaming the identity provider; every
            // other failure gets the generic retry message.
            SetRegistrationNotice(
                error == "provider" ? "Sign-in failed at the identity provider."
                                    : "Sign-in failed — try again or use a code.",
                isError: true);
            return;
        }

        SetRegistrationNotice("Registering…");
        try
        {
            // The registration-code slot is null; the handoff code goes in the last argument, with
            // the same custom-server choice used for code registration.
            var response = await _ipc.SendAsync(new IpcRequest(IpcCommand.RegisterWithHandoff, null, CustomServerOrNull(), code));
            if (response is { Ok: true })
            {
                SetRegistrationNotice(null);
                await RefreshStatusAsync();
                return;
            }
            SetRegistrationNotice(response?.Error ?? "Registration failed — service unreachable.", isError: true);
        }
        catch (Exception ex)
        {
            TrayLog.Error("handoff registration IPC call failed", ex);
            SetRegistrationNotice("Registration failed — service unreachable. " + ex.Message, isError: true);
        }
    }

    private async void OnToggle(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        _busy = true;
        // The in-progress label follows the direction of the change: "Pausing…" when protection is
        // on, "Enabling…" when it is off.
        ShowSwitching(_isActive ? "Pausing…" : "Enabling…");
        try
        {
            var response = await _ipc.SendAsync(new IpcRequest(_isActive ? IpcCommand.Disable : IpcCommand.Enable));
            // A policy refusal comes back as ok:false with the current status;
            // surface it instead of refreshing.
            if (response is { Ok: false } refused)
            {
                TrayLog.Info($"toggle refused: {refused.Error}");
                _busy = false;
                if (refused.Status is { } s)
                {
                    Apply(s);
                    AuxText.Text = refused.Error ?? AuxText.Text;
                }
                return;
            }
        }
        catch { /* status refresh below will reflect the real state */ }
        finally { _busy = false; }
        // Runs after finally has cleared _busy, so the refresh isn't skipped.
        await RefreshStatusAsync();
    }

    private async void OnRefresh(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        _busy = true;
        Spin(RefreshSpin, true);
        // IPC failures are ignored; the status refresh that follows shows whether the service is
        // reachable.
        try { await _ipc.SendAsync(new IpcRequest(IpcCommand.Refresh)); } catch { }
        _busy = false;
        await RefreshStatusAsync();
        // Keeps the refresh spinner turning at least 400 ms after the status returns, so even a
        // fast refresh shows visible feedback.
        await Task.Delay(400);
        Spin(RefreshSpin, false);
    }

    private async void OnDeregister(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        var confirm = MessageBox.Show(this,
            "Deregister this device?\n\nDNS protection will stop and you'll need a registration code to reconnect.",
            "BelroRix", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        // Any answer other than Yes, including closing the box, cancels without contacting the
        // service.
        if (confirm != MessageBoxResult.Yes) return;

        _busy = true;
        ShowSwitching("Deregistering…");
        try
        {
            // The response is not inspected; the following status refresh shows the registration
            // view if the service now reports the device unregistered.
            await _ipc.SendAsync(new IpcRequest(IpcCommand.Deregister));
        }
        catch { }
        finally
        {
            _busy = false;
        }
        await RefreshStatusAsync();
    }

    private void OnInfo(object sender, RoutedEventArgs e)
    {
        InfoPopup.IsOpen = !InfoPopup.IsOpen;
    }

    private void OnCodeChanged(object sender, RoutedEventArgs e)
    {
        // The watermark only shows while the code box is completely empty; whitespace hides it.
        CodeWatermark.Visibility = CodeBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnToggleCustomServer(object sender, RoutedEventArgs e)
    {
        var on = CustomServerCheck.IsChecked == true;
        CustomServerBox.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        ServerHint.Text = on
            ? "Enter a server URL, e.g. https://example.com"
            : "Default: BelroRix (backend.belrorix.example)";
        // Toggling the checkbox cancels any pending debounced reload and checks the server right
        // away.
        _serverEditDebounce.Stop();
        ReloadProvidersIfServerChanged();
    }

    private void OnCustomServerChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // Debounced (not immediate): the provider load contacts the server,
        // so firing on every keystroke would hammer it.
        _serverEditDebounce.Stop();
        // Restarting the timer on each edit means the reload fires 750 ms after the last
        // keystroke; edits at 0, 300 and 600 ms give a single reload at about 1350 ms.
        _serverEditDebounce.Start();
    }

    private void OnMinimize(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

    /// <summary>
    /// Hides rather than closes, so the window instance and its timers live on and status polling
    /// keeps running while hidden.
    /// </summary>
    private void OnClose(object sender, RoutedEventArgs e) => Hide();
}
