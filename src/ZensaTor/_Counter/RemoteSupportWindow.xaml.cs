/*
 * Runs a remote support session to one counter from this window. It checks the counter's live
 * state and asks the server for a ticket, sending a fresh P-256 public key. It sends the ticket to
 * the counter through Wmsc and waits for replies, which arrive through the static
 * remoteSupportResponded event and are filtered into a per-request channel. prepareLocalAsync
 * readies the local RustDeskClient at the same time. When a Ready reply yields an id and password,
 * the client is launched with them. A static dictionary keeps one window per counter id, and all
 * status text is stored as localization keys so applyLanguage can redraw it in the current
 * language.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using norveRio;
using static Lanrenor.Localize;

namespace ZensaTor._Counter;

public partial class RemoteSupportWindow : Window, ILocalizable
{
    /// <summary>
    /// Timings in milliseconds: the first reply must arrive within 15 s, later replies may be up to
    /// 30 s apart, one request waits at most 7 minutes, and busy retries happen every 3 s for up to
    /// 2 minutes.
    /// </summary>
    private const int _firstReplyMs = 15000;
    private const int _silenceMs = 30000;
    private const int _totalMs = 420000;
    private const int _busyRetryMs = 3000;
    private const int _busyLimitMs = 120000;

    private readonly Counter _counter;
    /// <summary>
    /// Replaced for every request: onResponded writes matching replies into it and sendAndWaitAsync
    /// reads them.
    /// </summary>
    private Channel<Wmsc.RemoteSupportReply>? _replies;
    /// <summary>
    /// Compared against reply.requestId in onResponded so replies to an earlier attempt are
    /// ignored.
    /// </summary>
    private uint _requestId;
    /// <summary>
    /// Set in Window_Loaded's finally; after that, local preparation callbacks stop touching the
    /// UI.
    /// </summary>
    private bool _isDone;
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Keyed by counter id, ignoring case, so a second open for the same counter reuses the window.
    /// </summary>
    private static readonly Dictionary<string, RemoteSupportWindow> _opened = new(StringComparer.OrdinalIgnoreCase);

    public static void open(Window? owner, Counter counter)
    {
        // A null id maps to the empty key, so every counter without an id shares one entry.
        var key = counter._id ?? "";
        if (_opened.TryGetValue(key, out var existing))
        {
            // 이미 같은 카운터의 창이 열려 있다면 새로 만들지 않고 앞으로 가져옵니다.
            if (existing.WindowState == WindowState.Minimized)
                SystemCommands.RestoreWindow(existing);
            // Activation is posted at idle priority so that it runs after the restore command has
            // been processed.
            existing.Dispatcher.BeginInvoke(new Action(() => existing.Activate()), DispatcherPriority.ApplicationIdle);
            return;
        }

        var window = new RemoteSupportWindow(counter);
        // A hidden owner is not used; the window is centred on screen instead.
        if (owner is not null && owner.IsVisible)
            window.Owner = owner;
        else
            window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // Registered before Show and removed again in Window_Closed.
        _opened[key] = window;
        window.Show();
    }

    /// <summary>
    /// Kept as a key plus arguments, not as text, so a language change can reformat the message.
    /// </summary>
    private (string key, object[]? args) _status = ("Remote_StatusTicket", null);
    /// <summary>
    /// Null means the local line is hidden, and applyLanguage then leaves localText alone.
    /// </summary>
    private (string key, object[]? args)? _local = ("Remote_LocalChecking", null);

    private RemoteSupportWindow(Counter counter)
    {
        _counter = counter;
        InitializeComponent();
        applyLanguage();
    }

    public void applyLanguage()
    {
        // With storeName "A" and name "B" the format gets "A - B"; with no store name it gets only
        // the name, or an empty string.
        Title = L.i.f("Remote_TitleFormat", !string.IsNullOrEmpty(_counter.storeName) ? _counter.storeName + " - " + _counter.name : (_counter.name ?? ""));
        statusText.Text = _status.args is null ? L.i[_status.key]! : L.i.f(_status.key, _status.args);
        if (_local is { } local)
            localText.Text = local.args is null ? L.i[local.key]! : L.i.f(local.key, local.args);
    }

    private void setStatus(string key, params object[] args)
    {
        // Empty arguments are stored as null so that applyLanguage does a plain lookup instead of
        // a format call.
        _status = (key, args is { Length: > 0 } ? args : null);
        applyLanguage();
    }

    private void setLocal(string? key)
    {
        _local = key is null ? null : (key, null);
        localText.Visibility = key is null ? Visibility.Collapsed : Visibility.Visible;
        applyLanguage();
    }

    /// <summary>
    /// Subscribes before runAsync so no reply is missed; the finally block unsubscribes whatever
    /// way the run ends.
    /// </summary>
    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        Wmsc.remoteSupportResponded += onResponded;
        try
        {
            await runAsync(_cts.Token);
        }
        catch (OperationCanceledException) when (_cts.IsCancellationRequested)
        {
            // 창을 닫으면 조용히 끝냅니다.
        }
        catch (Exception ex)
        {
            wLogger.log(ex, "[RemoteSupport] Failed to run remote support.");
            showError("Remote_ErrInternal");
        }
        finally
        {
            Wmsc.remoteSupportResponded -= onResponded;
            // Marks the session as finished before hiding both progress bars, then rebinds the
            // button caption to the localized close label.
            _isDone = true;
            statusProgress.Visibility = Visibility.Collapsed;
            localProgress.Visibility = Visibility.Collapsed;
            closeButton.SetBinding(ContentProperty, new System.Windows.Data.Binding("[Common_Close]") { Source = L.i });
        }
    }

    private async Task runAsync(CancellationToken token)
    {
        // Offline counters and counters whose remote support state is Unknown are rejected before
        // any server call is made.
        var live = _counter.live;
        if (!live.isOnline)
        {
            showError("Remote_ErrOffline");
            return;
        }
        if (live.remoteSupportState == Lanrenor.RemoteSupportLiveState.Unknown)
        {
            showError("Remote_ErrCounterOutdated");
            return;
        }

        // 이 PC의 RustDesk 준비는 시간이 걸릴 수 있으므로 카운터 쪽 작업과 함께 미리 시작합니다.
        var localTask = prepareLocalAsync(token);
        // Observes a fault of the local task, because the early returns below never await it.
        _ = localTask.ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);

        // BUSY를 받으면 새 키와 티켓으로 처음부터 다시 시도합니다.
        var busySince = 0L;
        Outcome outcome;

        while (true)
        {
            // A new key pair for each attempt; the using scope disposes it at the end of each loop
            // pass.
            using var key = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
            setStatus("Remote_StatusTicket");
            var ticket = await requestTicketAsync(key, token);
            // Null means requestTicketAsync has already shown its error.
            if (ticket is null) return;

            setStatus("Remote_StatusSending");
            outcome = await sendAndWaitAsync(ticket.Value.ticketBytes, ticket.Value.signature, key, token);
            if (!outcome.isBusy) break;

            var now = Environment.TickCount64;
            // The busy window starts at the first Busy reply; if that comes at 10000 ms, retries
            // stop once the clock passes 130000 ms.
            if (busySince == 0) busySince = now;
            if (now - busySince > _busyLimitMs)
            {
                showError("Remote_ErrBusyTimeout");
                return;
            }
            setStatus("Remote_StatusBusy");
            await Task.Delay(_busyRetryMs, token);
        }

        // Without a secret, a specific errorKey takes precedence over the key mapped from the
        // error code.
        if (outcome.secret is null)
        {
            showError(outcome.errorKey ?? errorKeyOf(outcome.error));
            return;
        }

        var secret = outcome.secret;
        setStatus("Remote_StatusWaitingLocal");

        RustDeskClient.Prepared local;
        try
        {
            local = await localTask;
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // Rethrown so that Window_Loaded ends quietly when the window has been closed.
            throw;
        }
        catch (Lanrenor.RustDeskReleaseException ex)
        {
            wLogger.log(ex, $"[RemoteSupport] Failed to prepare the local RustDesk. (failure={ex.failure})");
            // NoStableAsset and InvalidDownload have their own messages; every other release
            // failure is reported as a network error.
            showError(ex.failure == Lanrenor.RustDeskReleaseFailure.NoStableAsset ? "Remote_ErrLocalNoAsset" :
                      ex.failure == Lanrenor.RustDeskReleaseFailure.InvalidDownload ? "Remote_ErrLocalInvalid" : "Remote_ErrLocalNetwork");
            return;
        }

        try
        {
            RustDeskClient.connect(local.exe, secret.id, secret.password);
        }
        catch (Exception ex)
        {
            wLogger.log(ex, "[RemoteSupport] Failed to start RustDesk.");
            showError("Remote_ErrLaunchFailed");
            return;
        }

        // The id, whether it was borrowed, and the install state are logged; the password is not.
        wLogger.log($"[RemoteSupport] Connecting. (counter={_counter._id}, id={secret.id}, borrowed={secret.borrowed}, installed={local.isInstalled})");

        // 예전에 설치된 RustDesk가 실행 중이면 창을 닫지 않고 경고를 남깁니다.
        if (local.hasOldInstalledRunning)
        {
            // Keeps the window open showing the connected id together with the old-install
            // warning.
            setStatus("Remote_StatusConnectedFormat", secret.id);
            setLocal("Remote_LocalOldInstalled");
            return;
        }

        // Normal success path: the window closes once the client has been started.
        Close();
    }

    // 이 PC에서 실행할 RustDesk를 준비합니다.
    private async Task<RustDeskClient.Prepared> prepareLocalAsync(CancellationToken token)
    {
        setLocal("Remote_LocalChecking");
        // Progress reports run through the context captured here, normally the UI thread; done 512
        // of total 2048 gives 25, and an unknown total shows an indeterminate bar at 0.
        var downloadProgress = new Progress<(long done, long total)>(p =>
        {
            if (_isDone) return;
            setLocal("Remote_LocalDownloading");
            localProgress.IsIndeterminate = p.total <= 0;
            localProgress.Value = p.total > 0 ? Math.Min(100, p.done * 100.0 / p.total) : 0;
        });

        try
        {
            var local = await RustDeskClient.prepareAsync(downloadProgress, token);
            if (!_isDone)
            {
                setLocal("Remote_LocalReady");
                localProgress.Visibility = Visibility.Collapsed;
            }
            return local;
        }
        catch (Exception) when (!_isDone)
        {
            localProgress.Visibility = Visibility.Collapsed;
            throw;
        }
    }

    private async Task<(byte[] ticketBytes, byte[] signature)?> requestTicketAsync(ECDiffieHellman key, CancellationToken token)
    {
        // The public key is sent as base64 SubjectPublicKeyInfo, and both form values are
        // encrypted with App.encDec.
        var publicKey = Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());
        var context = new wHttpClientContext()
        {
            requestContent = "_counterId=" + App.encDec.encryptStr(_counter._id)
                           + "&managerPublicKey=" + App.encDec.encryptStr(publicKey),
            requestTimeout = 10000
        };
        context.addRequestHeader("__auth", App.auth);
        // The lambda lists the status codes handed to wHttpClient.request as expected responses
        // for this call.
        await wHttpClient.request("https", App.domainSet, "/Manager/RemoteSupportTicket",
                                  statusCode => statusCode is HttpStatusCode.OK or HttpStatusCode.BadRequest or HttpStatusCode.Unauthorized
                                             or HttpStatusCode.Forbidden or HttpStatusCode.NotFound or HttpStatusCode.Conflict
                                             or HttpStatusCode.ServiceUnavailable,
                                  context);
        // The token is not passed to the request, so cancellation is checked once it has returned.
        token.ThrowIfCancellationRequested();

        switch (context.responseStatusCode)
        {
            case HttpStatusCode.OK:
                try
                {
                    // The body is decrypted and decompressed, then parsed; a bad base64 value
                    // throws FormatException and falls through to the format error with "200".
                    if (wJson.deserialize<TicketResponse>(out var value, App.encDec.decryptDecompress(context.responseContentBytes)))
                        return (Convert.FromBase64String(value.ticket), Convert.FromBase64String(value.signature));
                }
                catch (FormatException ex)
                {
                    wLogger.log(ex, "[RemoteSupport] Failed to read the ticket.");
                }
                showError("Remote_ErrServerFormat", "200");
                return null;

            case HttpStatusCode.Unauthorized:
                showError("Remote_ErrLogin");
                return null;

            case HttpStatusCode.Forbidden:
                showError("Remote_ErrForbidden");
                return null;

            case HttpStatusCode.NotFound:
                // 원격지원을 지원하지 않는 서버
                showError("Remote_ErrServerOutdated");
                return null;

            case HttpStatusCode.Conflict:
                // 서버가 DB에서 찾지 못함(이미 삭제된 카운터)
                showError("Remote_ErrCounterDeleted");
                return null;

            // Reached by BadRequest, ServiceUnavailable and any other code; status 400 with no
            // reason header is shown as "400", and with a header as "400" followed by the header
            // value.
            default:
                var status = ((int)context.responseStatusCode).ToString(CultureInfo.InvariantCulture);
                var reason = context.tryGetFirstResponseHeader("X-Lanrenor-RemoteSupport");
                wLogger.log($"[RemoteSupport] Failed to get a ticket. (status={status}, reason={reason ?? "-"}, uri={context.requestUri})");
                showError("Remote_ErrServerFormat", string.IsNullOrEmpty(reason) ? status : status + " " + reason);
                return null;
        }
    }

    // 요청을 보내고 답이 올 때까지 기다립니다.
    private async Task<Outcome> sendAndWaitAsync(byte[] ticketBytes, byte[] signature, ECDiffieHellman key, CancellationToken token)
    {
        // Picks a request id in the range 1 to int.MaxValue - 1, so it is never 0.
        _requestId = (uint)RandomNumberGenerator.GetInt32(1, int.MaxValue);
        // A fresh channel per attempt discards any replies left over from the previous attempt.
        _replies = Channel.CreateUnbounded<Wmsc.RemoteSupportReply>(new() { SingleReader = true });

        // Sent only after the channel and request id exist, so an immediate reply still has
        // somewhere to go.
        Wmsc.sendRemoteSupportRequest(_counter._storeId, _counter._id!, _requestId, ticketBytes, signature);
        var started = Environment.TickCount64;
        var silent = false;

        while (true)
        {
            // The overall limit is checked only between replies; a single wait can run past it by
            // one timeout.
            if (Environment.TickCount64 - started > _totalMs)
                return new Outcome(null, Lanrenor.RemoteSupportError.Timeout, false, null);

            Wmsc.RemoteSupportReply reply;
            using (var wait = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                // The first read waits up to 15 s; once any reply has arrived, each later gap may
                // last 30 s.
                wait.CancelAfter(silent ? _silenceMs : _firstReplyMs);
                try
                {
                    reply = await _replies!.Reader.ReadAsync(wait.Token);
                }
                catch (OperationCanceledException) when (!token.IsCancellationRequested)
                {
                    return new Outcome(null, Lanrenor.RemoteSupportError.None, false, "Remote_ErrNoResponse");
                }
            }
            silent = true;

            switch (reply.state)
            {
                case Lanrenor.RemoteSupportState.Ready:
                {
                    // Uses the ticket, this attempt's private key and the sealed reply; a null
                    // result is reported as an open failure.
                    var opened = Lanrenor.RemoteSupport.open(ticketBytes, key, reply.sealedBytes);
                    return opened is null
                        ? new Outcome(null, Lanrenor.RemoteSupportError.None, false, "Remote_ErrOpenFailed")
                        : new Outcome(opened, Lanrenor.RemoteSupportError.None, false, null);
                }

                case Lanrenor.RemoteSupportState.Failed:
                    // Busy is flagged so that runAsync retries with a new ticket instead of
                    // showing an error.
                    return reply.error == Lanrenor.RemoteSupportError.Busy
                        ? new Outcome(null, Lanrenor.RemoteSupportError.Busy, true, null)
                        : new Outcome(null, reply.error, false, null);

                default:
                    // Intermediate states only update the display, and the loop keeps waiting.
                    showProgress(reply.state, reply.progress);
                    break;
            }
        }
    }

    private void showProgress(Lanrenor.RemoteSupportState state, int progress)
    {
        // 표시 전용입니다. 늦게 도착하거나 중복된 알림은 실제 작업에 아무 영향도 없습니다.
        var key = state switch
        {
            Lanrenor.RemoteSupportState.Downloading => "Remote_StatusDownloading",
            Lanrenor.RemoteSupportState.Installing => "Remote_StatusInstalling",
            Lanrenor.RemoteSupportState.Starting => "Remote_StatusStarting",
            Lanrenor.RemoteSupportState.Configuring => "Remote_StatusConfiguring",
            _ => "Remote_StatusAccepted"
        };
        setStatus(key);
        // Values above 100 switch to an indeterminate bar and leave the last value in place.
        statusProgress.IsIndeterminate = progress > 100;
        if (progress <= 100) statusProgress.Value = progress;
    }

    private void onResponded(Wmsc.RemoteSupportReply reply)
    {
        // Drops replies whose request id or counter id (compared ignoring case) do not match the
        // current request.
        if (reply.requestId != _requestId ||
            !string.Equals(reply.counterId, _counter._id, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        _replies?.Writer.TryWrite(reply);
    }

    /// <summary>
    /// Three configuration-related errors share one message, and any unlisted error is shown as a
    /// rejection.
    /// </summary>
    private static string errorKeyOf(Lanrenor.RemoteSupportError error) => error switch
    {
        Lanrenor.RemoteSupportError.ServiceUnavailable => "Remote_ErrServiceUnavailable",
        Lanrenor.RemoteSupportError.ServiceOutdated => "Remote_ErrServiceOutdated",
        Lanrenor.RemoteSupportError.TicketExpired => "Remote_ErrTicketExpired",
        Lanrenor.RemoteSupportError.DownloadFailed => "Remote_ErrDownloadFailed",
        Lanrenor.RemoteSupportError.VerifyFailed => "Remote_ErrVerifyFailed",
        Lanrenor.RemoteSupportError.InstallFailed => "Remote_ErrInstallFailed",
        Lanrenor.RemoteSupportError.ServiceFailed => "Remote_ErrServiceFailed",
        Lanrenor.RemoteSupportError.PasswordFailed or Lanrenor.RemoteSupportError.ConfigFailed or Lanrenor.RemoteSupportError.IdUnavailable => "Remote_ErrConfigFailed",
        Lanrenor.RemoteSupportError.UnsafeInstallPath => "Remote_ErrUnsafeInstallPath",
        Lanrenor.RemoteSupportError.Timeout => "Remote_ErrTimeout",
        Lanrenor.RemoteSupportError.Internal => "Remote_ErrCounterInternal",
        _ => "Remote_ErrRejected"
    };

    private void showError(string key, params object[] args)
    {
        setStatus(key, args);
        statusText.Foreground = Brushes.Firebrick;
    }

    private void closeButton_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Cancelling the shared token stops both the counter wait and the local preparation.
    /// </summary>
    private void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e) => _cts.Cancel();

    private void Window_Closed(object? sender, EventArgs e)
    {
        Wmsc.remoteSupportResponded -= onResponded;
        // Removes the entry only while it still points to this window instance.
        if (_opened.TryGetValue(_counter._id ?? "", out var current) && ReferenceEquals(current, this))
            _opened.Remove(_counter._id ?? "");
    }

    /// <summary>
    /// JSON shape of the decrypted ticket response; ticket and signature are base64 strings.
    /// </summary>
    private sealed class TicketResponse
    {
        public long expiresAtMs { get; set; }
        public string ticket { get; set; } = "";
        public string signature { get; set; } = "";
    }

    /// <summary>
    /// secret is set only on success, isBusy requests a retry, and errorKey overrides the key
    /// mapped from error.
    /// </summary>
    private sealed record Outcome(Lanrenor.RemoteSupportSecret? secret, Lanrenor.RemoteSupportError error, bool isBusy, string? errorKey);
}
