/*
 * Publishes Discord Rich Presence status over Discord's local IPC named pipe. SetDiscordActivity
 * drops repeated texts and rate-limits updates. An update arriving sooner than
 * DiscordProgressRpcInterval after the last send is parked in _pendingDiscordActivity and sent by
 * the timer tick; newer requests overwrite the parked one. Sends go fire-and-forget to the nested
 * DiscordIpcClient, whose public methods wait on _gate so that only one pipe operation runs at a
 * time. Each frame is an 8-byte header (opcode, then payload length) followed by UTF-8 JSON:
 * opcode 0 for the handshake, 1 for commands.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.IO.Pipes;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Interop;
using System.Threading;
using System.Threading.Tasks;

namespace QuaneTro;

public partial class MainWindow : Window
{
    private const string DiscordLargeImageKey = "wealth_logo";
    private const string DiscordSiteUrl = "https://launcher-site.example/";
    private const string DiscordInviteUrl = "https://discord.gg/exampleinvite";

    private void SetDiscordActivity(string details, string state)
    {
        // Both texts are joined with a newline so any change to either one counts. The signature
        // is updated even when the send is deferred, so repeating the parked text returns early
        // and does not reschedule.
        string signature = details + "\n" + state;
        if (signature == _lastActivitySignature) return;
        _lastActivitySignature = signature;

        TimeSpan sinceLastSend = DateTime.UtcNow - _lastDiscordActivitySentAt;
        // Example: with a 5 s interval and the last send 2 s ago, the update is parked and the
        // timer is set to the remaining 3 s.
        if (sinceLastSend >= DiscordProgressRpcInterval)
        {
            StopPendingDiscordProgressActivity();
            SendDiscordActivity(details, state);
            return;
        }

        _pendingDiscordActivity = (details, state);
        // An already running countdown keeps its deadline; only the parked value is replaced, so
        // the latest text wins.
        if (!_discordActivityTimer.IsEnabled)
        {
            _discordActivityTimer.Interval = DiscordProgressRpcInterval - sinceLastSend;
            _discordActivityTimer.Start();
        }
    }

    private void DiscordActivityTimer_Tick(object? sender, EventArgs e)
    {
        // Stopping first makes the timer fire once per scheduled send.
        _discordActivityTimer.Stop();
        if (_pendingDiscordActivity is not { } pending) return;
        _pendingDiscordActivity = null;
        SendDiscordActivity(pending.Details, pending.State);
    }

    private void StopPendingDiscordProgressActivity()
    {
        _discordActivityTimer.Stop();
        _pendingDiscordActivity = null;
    }

    private void SendDiscordActivity(string details, string state)
    {
        // The time is recorded before the asynchronous call, so the rate limit counts from the
        // request and not from its completion. Failures are caught inside the client.
        _lastDiscordActivitySentAt = DateTime.UtcNow;
        _ = _discord.SetActivityAsync(details, state);
    }

    private sealed partial class DiscordIpcClient
    {
        public async Task SetActivityAsync(string details, string state)
        {
            // The texts are stored before waiting on _gate and read only when the payload is
            // built. A later call can therefore overwrite them first, and the frame carries the
            // newest values.
            _lastDetails = details;
            _lastState = state;

            await _gate.WaitAsync();
            try
            {
                // When no connection is available the update is dropped; finally still releases
                // _gate.
                if (!await EnsureConnectedAsync()) return;

                // A fresh nonce is generated per request. timestamps.start uses _startTime, so the
                // elapsed time shown does not restart on each update.
                var payload = new
                {
                    cmd = "SET_ACTIVITY",
                    args = new
                    {
                        pid = Environment.ProcessId,
                        activity = new
                        {
                            details = _lastDetails,
                            state = _lastState,
                            timestamps = new { start = _startTime },
                            assets = new
                            {
                                large_image = DiscordLargeImageKey,
                                large_text = "Wealth Project"
                            },
                            buttons = new[]
                            {
                                new { label = "Сайт", url = DiscordSiteUrl },
                                new { label = "Дискорд", url = DiscordInviteUrl }
                            }
                        }
                    },
                    nonce = Guid.NewGuid().ToString("N")
                };

                await SendAsync(1, payload);
            }
            catch
            {
                // Dropping the stream makes the next call reconnect, subject to the retry window.
                DisconnectSoft();
            }
            finally
            {
                _gate.Release();
            }
        }

        public async Task SetMinimalActivityAsync()
        {
            // An empty activity object is sent, and the stored texts are cleared as well.
            _lastDetails = "";
            _lastState = "";

            await _gate.WaitAsync();
            try
            {
                if (!await EnsureConnectedAsync()) return;

                var payload = new
                {
                    cmd = "SET_ACTIVITY",
                    args = new
                    {
                        pid = Environment.ProcessId,
                        activity = new { }
                    },
                    nonce = Guid.NewGuid().ToString("N")
                };

                await SendAsync(1, payload);
            }
            catch
            {
                DisconnectSoft();
            }
            finally
            {
                _gate.Release();
            }
        }

        public async Task ClearActivityAsync()
        {
            await _gate.WaitAsync();
            try
            {
                // No connection is attempted here; with no open pipe there is nothing to clear.
                if (_stream == null || !_stream.IsConnected) return;

                var payload = new
                {
                    cmd = "SET_ACTIVITY",
                    args = new
                    {
                        pid = Environment.ProcessId,
                        activity = (object?)null
                    },
                    nonce = Guid.NewGuid().ToString("N")
                };

                await SendAsync(1, payload);
            }
            catch
            {
                DisconnectSoft();
            }
            finally
            {
                _gate.Release();
            }
        }

        public async Task DisconnectAsync()
        {
            await _gate.WaitAsync();
            try
            {
                DisconnectSoft();
            }
            finally
            {
                _gate.Release();
            }
        }

        private async Task<bool> EnsureConnectedAsync()
        {
            if (_stream != null && _stream.IsConnected) return true;
            // After a failed round, calls within 3 s return false at once instead of probing the
            // pipes again.
            if (DateTimeOffset.UtcNow < _nextRetryAt) return false;

            _nextRetryAt = DateTimeOffset.UtcNow.AddSeconds(3);

            // Pipe names discord-ipc-0 through discord-ipc-9 are tried in order. Each try allows a
            // 500 ms connect and a 900 ms reply wait, so a full failed round can take about 14 s.
            for (var i = 0; i < 10; i++)
            {
                try
                {
                    DisconnectSoft();
                    var pipe = new NamedPipeClientStream(".", "discord-ipc-" + i, PipeDirection.InOut, PipeOptions.Asynchronous);
                    await pipe.ConnectAsync(500);
                    _stream = pipe;

                    await SendAsync(0, new { v = 1, client_id = _applicationId });
                    // The handshake reply is read and discarded. A timeout cancels the read, the
                    // exception is caught, and the next pipe is tried.
                    await ReadFrameWithTimeoutAsync(900);

                    _nextRetryAt = DateTimeOffset.MinValue;
                    return true;
                }
                catch
                {
                    DisconnectSoft();
                }
            }

            return false;
        }

        private async Task SendAsync(int opCode, object payload)
        {
            if (_stream == null || !_stream.IsConnected) return;

            var json = JsonSerializer.Serialize(payload, JsonOptions);
            var data = Encoding.UTF8.GetBytes(json);
            var header = new byte[8];
            // Bytes 0–3 hold the opcode and bytes 4–7 the payload length, in machine byte order.
            // On a little-endian machine, a 50-byte command gives 01 00 00 00 32 00 00 00.
            BitConverter.GetBytes(opCode).CopyTo(header, 0);
            BitConverter.GetBytes(data.Length).CopyTo(header, 4);

            await _stream.WriteAsync(header, 0, header.Length);
            await _stream.WriteAsync(data, 0, data.Length);
            await _stream.FlushAsync();
        }

        private async Task ReadFrameWithTimeoutAsync(int timeoutMs)
        {
            if (_stream == null || !_stream.IsConnected) return;

            using var cts = new CancellationTokenSource(timeoutMs);
            var header = new byte[8];
            var read = await _stream.ReadAsync(header, 0, header.Length, cts.Token);
            // A short first read abandons the frame rather than waiting for the rest of the
            // header.
            if (read < header.Length) return;

            var length = BitConverter.ToInt32(header, 4);
            // Lengths outside 1 byte to 1 MiB are ignored without reading the body.
            if (length <= 0 || length > 1024 * 1024) return;

            var payload = new byte[length];
            var offset = 0;
            // Reading continues until the full body arrives or the stream ends; the content is not
            // used.
            while (offset < length)
            {
                var chunk = await _stream.ReadAsync(payload, offset, length - offset, cts.Token);
                if (chunk <= 0) break;
                offset += chunk;
            }
        }

        private void DisconnectSoft()
        {
            // Dispose errors are swallowed so this can run inside catch blocks without throwing
            // again.
            try { _stream?.Dispose(); } catch { }
            _stream = null;
        }
    }
}
