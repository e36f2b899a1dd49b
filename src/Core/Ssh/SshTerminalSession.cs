/*
 * Runs one SSH login that drives an interactive xterm shell and also runs separate exec commands
 * and file operations on the same host. Shell output is converted to UTF-8 and added to a capped
 * transcript. It is then either queued until BeginForwarding or raised through DataReceived, while
 * text written back is converted to the terminal encoding. File operations first resolve paths
 * against the home and current directory. They then go to the transport picked at connect time (a
 * probed SFTP client or shell commands), to exec commands such as tar, cp, du and stat, or to a
 * lazily opened SCP client that ResetTransports drops after failures and cancellation. After
 * connecting, background tasks may elevate the shell with sudo and inject a prompt hook that
 * reports the working directory, and static helpers relay files between two sessions through their
 * transports or by piping tar from one host to the other.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Formats.Tar;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace TermitMc.Core.Ssh
{
    /// <summary>
    /// The constructor connects synchronously and throws when the server cannot be reached or, in
    /// "Sftp" mode, when SFTP is not available. Dispose releases the shell, every extra client it
    /// opened, and the SSH client itself.
    /// </summary>
    public sealed class SshTerminalSession : IDisposable
    {
        private readonly SshClient _client;
        /// <summary>
        /// The interactive shell stream. Its data, error and closed events feed the transcript, the
        /// backlog and the Closed event.
        /// </summary>
        private ShellStream _shell;
        /// <summary>
        /// Guards the lazily created SCP client, which is shared by uploads and replaced by
        /// ResetTransports after a failure.
        /// </summary>
        private readonly object _scpLock = new();
        private ScpClient? _scp;
        private readonly object _sftpLock = new();
        private SftpClient? _sftp;
        /// <summary>
        /// The SFTP client in _transportSftp belongs to the chosen transport. It is separate from
        /// _sftp, ResetTransports does not touch it, and only Dispose releases it.
        /// </summary>
        private readonly object _transportSftpLock = new();
        private IRemoteTransport _transport = null!;
        private SftpClient? _transportSftp;
        private readonly string _transportMode;
        /// <summary>
        /// Fixed at construction from the transport mode. DeleteEntryAsync, CopyWithinServerAsync
        /// and UploadDirectoryAsync try shell commands first only when it is true.
        /// </summary>
        private bool _preferShellOps;
        public bool SftpAvailable { get; private set; }
        private readonly string _host;
        private readonly int _port;
        private readonly string _userName;
        private readonly string _password;
        private readonly string _authMode;
        private readonly string _keyPath;
        private readonly string _keyPassphrase;
        private readonly bool _runAsRootRequested;
        public bool IsRootShellActive { get; private set; }

        /// <summary>
        /// Process-wide switch that "Auto" sessions copy at construction. DeleteEntryAsync and
        /// CopyWithinServerAsync also read it live, so turning it off later disables their shell
        /// shortcuts in every session.
        /// </summary>
        public static bool GlobalPreferShellOps { get; set; } = true;
        /// <summary>
        /// Process-wide switch that lets UploadDirectoryAsync try a single streamed tar upload
        /// before it falls back to per-file SCP.
        /// </summary>
        public static bool PreferTarUpload { get; set; } = true;

        static SshTerminalSession()
        {
            // On .NET Core and later, the code pages used by ResolveEncoding, such as 1251 or 866,
            // only become available through Encoding.GetEncoding after this provider is
            // registered.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }
        /// <summary>
        /// Cached result of "id -un" on an exec channel. The lock makes sure only one task is
        /// created per session, and a failed lookup stays cached as an empty string.
        /// </summary>
        private Task<string>? _fileChannelUser;
        private readonly object _fileChannelUserLock = new();
        private bool _disposed;
        private bool _closedFired;
        private readonly bool _cwdTrackingEnabled;
        private readonly object _backlogLock = new();
        /// <summary>
        /// Output chunks that arrive before BeginForwarding is called. They are guarded by
        /// _backlogLock together with _forwardingOutput.
        /// </summary>
        private readonly List<byte[]> _backlog = [];
        private readonly object _transcriptLock = new();
        /// <summary>
        /// Every shell output chunk after conversion to UTF-8. Chunks before _transcriptStart have
        /// been dropped logically, and _transcriptBytes counts only the chunks from that index on.
        /// </summary>
        private readonly List<byte[]> _transcript = [];
        /// <summary>
        /// 64 MiB is a soft limit, because trimming never drops the newest chunk, so one very large
        /// chunk can exceed it on its own.
        /// </summary>
        private const long TranscriptCapBytes = 64L * 1024 * 1024;
        private int _transcriptStart;
        private long _transcriptBytes;
        private readonly Encoding _terminalEncoding;
        /// <summary>
        /// Created on first use and kept for the whole stream, so it must not be shared with any
        /// other conversion.
        /// </summary>
        private Decoder? _outputDecoder;
        /// <summary>
        /// Switches from queuing to direct delivery once BeginForwarding runs, and is never reset.
        /// </summary>
        private bool _forwardingOutput;

        public string Host => _host;
        public string UserName => _userName;
        public string CurrentDirectory { get; set; } = "";

        public event Action<byte[]>? DataReceived;
        public event Action<string>? ErrorOccurred;
        public event Action? Closed;
        /// <summary>
        /// Order matters here. The shell and its handlers come first, then the home directory and
        /// shell name that the sudo and cwd steps depend on, then those background steps, and the
        /// transport last.
        /// </summary>
        public SshTerminalSession(string host, int port, string userName, string password,
            bool enableCwdTracking = false, int keepAliveSeconds = 30,
            string? algorithmOverrides = null, string encodingName = "UTF-8",
            string transportMode = "Auto", bool runAsRoot = false,
            string authMode = "password", string keyPath = "", string keyPassphrase = "")
        {
            _host = host;
            _port = port;
            _userName = userName;
            _password = password;
            _authMode = authMode;
            _keyPath = keyPath;
            _keyPassphrase = keyPassphrase;
            _cwdTrackingEnabled = enableCwdTracking;
            _terminalEncoding = ResolveEncoding(encodingName);
            _transportMode = transportMode ?? "Auto";
            _runAsRootRequested = runAsRoot;
            // Any mode other than "Shell" or "Sftp", including null turned into "Auto", takes the
            // current global default.
            _preferShellOps = _transportMode switch
            {
                "Shell" => true,
                "Sftp"  => false,
                _       => GlobalPreferShellOps,
            };

            // The same connection details are rebuilt for every extra client (transport SFTP, SCP
            // and SFTP), so all of them authenticate with the same user, method and key.
            var info = SshAuth.BuildConnectionInfo(host, port, userName, _authMode, password, _keyPath, _keyPassphrase);
            info.Timeout = TimeSpan.FromSeconds(15);
            ApplyAlgorithmOverrides(info, algorithmOverrides);
            _client = new SshClient(info);
            _client.Connect();
            if (!_client.IsConnected)
            {
                _client.Dispose();
                throw new InvalidOperationException($"Не удалось подключиться к {host}:{port}");
            }
            // A value of zero or less does not turn keep-alive off; it falls back to one packet
            // every ten minutes.
            _client.KeepAliveInterval = keepAliveSeconds > 0
                ? TimeSpan.FromSeconds(keepAliveSeconds)
                : TimeSpan.FromMinutes(10);

            // The arguments request an xterm-256color terminal of 80 columns and 24 rows, a 640 by
            // 480 pixel size, and a 16384-byte buffer. Resize changes the size later.
            _shell = _client.CreateShellStream("xterm-256color", 80, 24, 640, 480, 16384);
            // Output that arrives from here on goes into the transcript at once, but it only
            // reaches DataReceived after BeginForwarding, because no subscriber exists yet while
            // the constructor runs.
            _shell.DataReceived += OnDataReceived;
            _shell.ErrorOccurred += OnErrorOccurred;
            _shell.Closed += OnClosed;
            _client.ErrorOccurred += OnClientError;

            // Both lookups use exec channels, not the interactive shell. On failure RunSideCommand
            // returns "", so HomeDirectory and CurrentDirectory can be empty, and
            // ResolveRemotePath handles that case.
            HomeDirectory = RunSideCommand("printf %s \"$HOME\"");
            CurrentDirectory = HomeDirectory;
            // basename turns for example "/usr/bin/zsh" into "zsh". ScheduleCwdInjection picks its
            // payload from this name.
            RemoteShellName = RunSideCommand("basename \"${SHELL:-}\"");

            // On the sudo path, ScheduleCwdInjection is called from inside the elevation task, so
            // the prompt hook is typed after the root shell has started instead of into the user's
            // shell.
            if (_runAsRootRequested && !userName.Equals("root", StringComparison.OrdinalIgnoreCase))
            {
                ScheduleSudoElevation();
            }
            else
            {
                ScheduleCwdInjection();
            }

            // The transport is detected last, after the shell is set up. In "Sftp" mode a failed
            // probe throws out of the constructor, which releases the shell and the client first.
            try
            {
                _transport = DetectTransport();
            }
            catch
            {
                // Setting _disposed keeps the Closed handlers and the background sudo and cwd
                // tasks quiet while the half-built session is torn down.
                _disposed = true;
                _shell.Dispose();
                _client.Dispose();
                throw;
            }
        }
        /// <summary>
        /// Fires Closed once on any client-level error, whether or not the connection still reports
        /// itself as up. Shell-stream errors instead go through FireClosedOnce, which also checks
        /// IsConnected.
        /// </summary>
        private void OnClientError(object sender, ExceptionEventArgs e)
        {
            ErrorOccurred?.Invoke(e.Exception.Message);
            if (!_disposed && !_closedFired)
            {
                _closedFired = true;
                Closed?.Invoke();
            }
        }
        /// <summary>
        /// Opens a separate SFTP login with 5-second connect and operation timeouts. It only keeps
        /// it when reading the attributes of "/" works, so a server that accepts the subsystem but
        /// fails real requests counts as unavailable.
        /// </summary>
        private IRemoteTransport DetectTransport()
        {
            if (_transportMode == "Shell")
                return new ShellTransport(_client);
            SftpClient? sftp = null;
            try
            {
                var info = SshAuth.BuildConnectionInfo(_host, _port, _userName, _authMode, _password, _keyPath, _keyPassphrase);
                info.Timeout = TimeSpan.FromSeconds(5);
                sftp = new SftpClient(info)
                {
                    KeepAliveInterval = TimeSpan.FromSeconds(30),
                    OperationTimeout = TimeSpan.FromSeconds(5),
                };
                sftp.Connect();
                if (sftp.IsConnected)
                {
                    // The probe result is discarded. Only whether the call throws matters here.
                    sftp.GetAttributes("/");
                    SftpAvailable = true;
                    _transportSftp = sftp;
                    return new SftpTransport(sftp);
                }
                // A client that connected but reports no connection is released, and control falls
                // through to the mode check below.
                sftp.Dispose();
            }
            catch
            {
                // A client that connected but failed the probe is released too.
                sftp?.Dispose();
            }
            // In "Sftp" mode the failure reaches the constructor, which then disposes the shell
            // and the client. "Auto" mode quietly falls back to shell commands.
            if (_transportMode == "Sftp")
            {
                throw new InvalidOperationException($"SFTP недоступен на {_host}:{_port}");
            }
            SftpAvailable = false;
            return new ShellTransport(_client);
        }
        private void ScheduleSudoElevation()
        {
            // The whole elevation runs in the background, so that a refusal reported below reaches
            // the ErrorOccurred subscribers, who attach only after the constructor returns.
            _ = Task.Run(async () =>
            {
                try
                {
                    // The 900 ms pause gives the login time to settle before sudo is checked. If
                    // the session was closed in the meantime, nothing is sent.
                    await Task.Delay(900);
                    if (_disposed || !IsConnected) return;
                    // The password goes into a single-quoted shell word, with each ' written as
                    // '\'' . sudo -S reads it from standard input, and -v only validates the
                    // credentials without running a command.
                    using var cmd = _client.CreateCommand(
                        "echo '" + _password.Replace("'", "'\\''") + "' | sudo -S -v");
                    cmd.CommandTimeout = TimeSpan.FromSeconds(10);
                    cmd.Execute();
                    // When the check fails, the shell stays unprivileged, but the cwd hook is
                    // still installed so directory tracking keeps working.
                    if (cmd.ExitStatus != 0)
                    {
                        ErrorOccurred?.Invoke("sudo: неверный пароль или нет прав.");
                        ScheduleCwdInjection();
                        return;
                    }
                    // Set as soon as the credential check passes, before "sudo -i" has been typed
                    // into the shell, so callers see the flag slightly before the root shell
                    // actually starts.
                    IsRootShellActive = true;
                }
                catch (Exception ex)
                {
                    ErrorOccurred?.Invoke("Ошибка sudo: " + ex.Message);
                    if (!_disposed) ScheduleCwdInjection();
                    return;
                }

                // The root shell is entered by typing into the interactive stream, after the pause
                // for the prompt above. sudo keeps its ticket per terminal by default, so the check
                // above may not cover this shell: a password prompt of its own (-p; "%%" prints
                // as "%", so the echoed command never matches it) is answered with the password.
                // Cwd injection follows, after a further pause, so it lands in the root shell.
                try
                {
                    if (_disposed || !IsConnected) return;
                    // Only transcript bytes after this offset are searched, so a marker already in
                    // earlier output cannot trigger sending the password.
                    var seen = GetTranscriptBytes().Length;
                    Write(Encoding.UTF8.GetBytes(" sudo -i -p 'termitmc%%sudo: '\n"));
                    // Polls every 100 ms, at most 15 times (about 1.5 s). If the marker never
                    // shows up, no password is written, and the code still waits before injecting
                    // the cwd hook.
                    for (var i = 0; i < 15 && !_disposed; i++)
                    {
                        await Task.Delay(100);
                        if (!Encoding.UTF8.GetString(GetTranscriptBytes().AsSpan(seen)).Contains("termitmc%sudo: "))
                            continue;
                        Write(Encoding.UTF8.GetBytes(_password + "\n"));
                        break;
                    }
                    // An extra 1.5 s pause so that the root shell's prompt exists before the cwd
                    // payload is typed.
                    await Task.Delay(1500);
                    if (_disposed || !IsConnected) return;
                    ScheduleCwdInjection();
                }
                catch
                {
                    if (!_disposed) ScheduleCwdInjection();
                }
            });
        }

        public bool IsConnected => !_disposed && _client.IsConnected;
        public bool IsDisposed => _disposed;

        public event Action? Closing;

        public string HomeDirectory { get; private set; }

        public string RemoteShellName { get; }

        /// <summary>
        /// The exec channel logs in as the SSH user, so this reports that account even after the
        /// interactive shell has switched to root with sudo -i.
        /// </summary>
        public Task<string> GetFileChannelUserAsync()
        {
            lock (_fileChannelUserLock)
            {
                return _fileChannelUser ??= Task.Run(() => RunSideCommand("id -un"));
            }
        }
        /// <summary>
        /// Installs a prompt hook that makes the remote shell print an OSC 7 sequence with $PWD at
        /// each prompt. The caller parses it and passes the path to ReportCwd.
        /// </summary>
        private void ScheduleCwdInjection()
        {
            if (!_cwdTrackingEnabled)
                return;

            // Checks the login name, not the shell's current user. A non-root login that was
            // elevated with sudo still gets the hook inside its root shell.
            if (_userName.Equals("root", StringComparison.OrdinalIgnoreCase))
                return;

            // Each payload checks for itself, so typing it twice is harmless. bash prepends the
            // sequence to PS1 only if PS1 does not already contain "]7;", zsh adds its precmd
            // function only once, and fish simply redefines the same event function. Other shells,
            // including an empty name, get no hook.
            string? payload = RemoteShellName?.ToLowerInvariant() switch
            {
                "bash" =>
                    "case \"$PS1\" in *\"]7;\"*) : ;; " +
                    "*) export PS1=\"\\[\\e]7;file://t\\$PWD\\a\\]$PS1\";; esac",
                "zsh" =>
                    "case \"${precmd_functions[*]}\" in *termitmc_precmd*) ;; " +
                    "*) termitmc_precmd(){ printf \"\\033]7;file://t%s\\a\" \"$PWD\" }; " +
                    "precmd_functions+=(termitmc_precmd);; esac",
                "fish" =>
                    "function termitmc_osc7 --on-event fish_prompt; " +
                    "printf \"\\033]7;file://t%s\\a\" $PWD; end",
                _ => null,
            };
            if (payload is null)
                return;

            // After the payload runs, terminal echo is switched back on, the cursor moves up two
            // lines, everything below is erased, and the cursor returns to column 0, which wipes
            // the typed setup line from view.
            const string restore = "stty echo; printf '\\033[2A\\033[J\\r'";
            _ = Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(900);
                    if (_disposed) return;
                    // echo is turned off before the payload so that its own output is not shown,
                    // and the restore step always runs at the end of the same line.
                    Write(Encoding.UTF8.GetBytes($" stty -echo; {payload}; {restore}\n"));
                }
                catch
                {
                }
            });
        }

        public bool HasCwdReport { get; private set; }

        /// <summary>
        /// A blank report is ignored, so CurrentDirectory keeps its last known value and
        /// HasCwdReport stays as it was.
        /// </summary>
        public void ReportCwd(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return;
            CurrentDirectory = path;
            HasCwdReport = true;
        }

        /// <summary>
        /// Returns a fresh copy of the live chunks joined in arrival order, or an empty array when
        /// every chunk has been dropped. Callers may hold on to the array, because later output
        /// never changes it.
        /// </summary>
        public byte[] GetTranscriptBytes()
        {
            lock (_transcriptLock)
            {
                if (_transcriptStart >= _transcript.Count)
                    return Array.Empty<byte>();
                // _transcriptBytes stays near the 64 MiB cap, so limiting the buffer to
                // int.MaxValue only matters as a guard; it never truncates in practice.
                int cap = (int)Math.Min(_transcriptBytes, int.MaxValue);
                var buf = new byte[cap];
                int offset = 0;
                for (int i = _transcriptStart; i < _transcript.Count && offset < cap; i++)
                {
                    int n = Math.Min(_transcript[i].Length, cap - offset);
                    Buffer.BlockCopy(_transcript[i], 0, buf, offset, n);
                    offset += n;
                }
                return buf;
            }
        }

        /// <summary>
        /// The transcript is updated before forwarding, so GetTranscriptBytes, which the sudo step
        /// polls, already contains a chunk by the time subscribers see it.
        /// </summary>
        private void OnDataReceived(object? sender, ShellDataEventArgs e)
        {
            var encoded = EncodeOutput(e.Data);
            lock (_transcriptLock)
            {
                _transcript.Add(encoded);
                _transcriptBytes += encoded.Length;
                // Drops the oldest chunks until the total fits the cap, but never the newest one.
                // Example: the live total is 64 MiB plus 10 KiB after an add, so leading chunks
                // are removed until the 10 KiB surplus is gone.
                while (_transcriptBytes > TranscriptCapBytes && _transcriptStart < _transcript.Count - 1)
                {
                    _transcriptBytes -= _transcript[_transcriptStart].Length;
                    _transcriptStart++;
                }
                // Physically removes dropped chunks only after more than 4096 have piled up and
                // they make up more than half of the list. For example, a start index of 5000 in a
                // list of 9000 triggers compaction, which keeps the cost of RemoveRange spread
                // thin.
                if (_transcriptStart > 4096 && _transcriptStart * 2 > _transcript.Count)
                {
                    _transcript.RemoveRange(0, _transcriptStart);
                    _transcriptStart = 0;
                }
            }
            // The check and the enqueue share the lock with BeginForwarding, so a chunk is either
            // in the backlog that BeginForwarding drains or delivered directly, and is never lost
            // between the two.
            lock (_backlogLock)
            {
                if (!_forwardingOutput)
                {
                    _backlog.Add(encoded);
                    return;
                }
            }
            DataReceived?.Invoke(encoded);
        }
        /// <summary>
        /// A UTF-8 terminal passes the bytes through untouched. Any other encoding is decoded to
        /// text and re-encoded, so subscribers always receive UTF-8.
        /// </summary>
        private byte[] EncodeOutput(byte[] raw)
        {
            if (_terminalEncoding.CodePage == Encoding.UTF8.CodePage)
                return raw;
            // One decoder for the whole stream keeps a character split between two chunks.
            _outputDecoder ??= _terminalEncoding.GetDecoder();
            var chars = new char[_outputDecoder.GetCharCount(raw, 0, raw.Length)];
            _outputDecoder.GetChars(raw, 0, raw.Length, chars, 0);
            return Encoding.UTF8.GetBytes(chars);
        }
        /// <summary>
        /// The reverse of EncodeOutput for input. Each Write call is converted as a whole string,
        /// with no converter state kept from one call to the next.
        /// </summary>
        private byte[] DecodeInput(byte[] utf8)
        {
            if (_terminalEncoding.CodePage == Encoding.UTF8.CodePage)
                return utf8;
            return _terminalEncoding.GetBytes(Encoding.UTF8.GetString(utf8));
        }

        /// <summary>
        /// Accepts code page numbers and common aliases. Matching ignores case and surrounding
        /// spaces, and null or empty means UTF-8. Both an unknown name and a GetEncoding failure
        /// give UTF-8 instead of throwing.
        /// </summary>
        private static Encoding ResolveEncoding(string name)
        {
            try
            {
                return (name ?? "").Trim().ToLowerInvariant() switch
                {
                    "utf-8" or "65001" or "utf8" or "" => Encoding.UTF8,
                    "1251" or "windows-1251" or "cp1251" => Encoding.GetEncoding(1251),
                    "koi8r" or "20866" or "koi8-r" => Encoding.GetEncoding(20866),
                    "21866" or "koi8-u" => Encoding.GetEncoding(21866),
                    "cp866" or "ibm866" or "oem866" or "866" => Encoding.GetEncoding(866),
                    "28595" or "iso-8859-5" => Encoding.GetEncoding(28595),
                    "1250" or "windows-1250" or "cp1250" => Encoding.GetEncoding(1250),
                    "28592" or "iso-8859-2" => Encoding.GetEncoding(28592),
                    "1252" or "windows-1252" or "cp1252" or "latin1" => Encoding.GetEncoding(1252),
                    "28605" or "iso-8859-15" => Encoding.GetEncoding(28605),
                    "1253" or "windows-1253" => Encoding.GetEncoding(1253),
                    "28597" or "iso-8859-7" => Encoding.GetEncoding(28597),
                    "1254" or "windows-1254" => Encoding.GetEncoding(1254),
                    "1257" or "windows-1257" => Encoding.GetEncoding(1257),
                    "1258" or "windows-1258" => Encoding.GetEncoding(1258),
                    "1255" or "windows-1255" => Encoding.GetEncoding(1255),
                    "1256" or "windows-1256" => Encoding.GetEncoding(1256),
                    "874" or "windows-874" => Encoding.GetEncoding(874),
                    "sjis" or "932" or "shift-jis" or "shift_jis" => Encoding.GetEncoding(932),
                    "51932" or "euc-jp" => Encoding.GetEncoding(51932),
                    "gb2312" or "936" or "gbk" => Encoding.GetEncoding(936),
                    "54936" or "gb18030" => Encoding.GetEncoding(54936),
                    "big5" or "950" => Encoding.GetEncoding(950),
                    "cp949" or "euc-kr" or "949" => Encoding.GetEncoding(949),
                    _ => Encoding.UTF8,
                };
            }
            catch
            {
                return Encoding.UTF8;
            }
        }
        /// <summary>
        /// Reads entries such as "kex=curve25519-sha256;mac=hmac-sha2-256,hmac-sha1". Entries
        /// without '=' or with '=' first are skipped, as are categories other than kex, mac/hmac,
        /// host/hostkey and comp/compression. Names are compared without regard to case.
        /// </summary>
        private static void ApplyAlgorithmOverrides(ConnectionInfo info, string? overrides)
        {
            if (string.IsNullOrWhiteSpace(overrides)) return;
            foreach (var entry in overrides.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                int eq = entry.IndexOf('=');
                if (eq <= 0) continue;
                var category = entry[..eq].Trim().ToLowerInvariant();
                var wanted = entry[(eq + 1)..].Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                                              .Select(n => n.Trim()).ToHashSet(StringComparer.OrdinalIgnoreCase);
                switch (category)
                {
                    case "kex":
                        FilterAlgorithms(info.KeyExchangeAlgorithms, wanted);
                        break;
                    case "mac" or "hmac":
                        FilterAlgorithms(info.HmacAlgorithms, wanted);
                        break;
                    case "host" or "hostkey":
                        FilterAlgorithms(info.HostKeyAlgorithms, wanted);
                        break;
                    case "comp" or "compression":
                        FilterAlgorithms(info.CompressionAlgorithms, wanted);
                        break;
                }
            }
        }
        /// <summary>
        /// Keeps only the wanted algorithms, but only when at least one wanted name exists in the
        /// table. Example: with wanted {foo}, nothing matches and the defaults stay. With wanted
        /// {hmac-sha1, foo}, only hmac-sha1 is left.
        /// </summary>
        private static void FilterAlgorithms<T>(IDictionary<string, T> algorithms, HashSet<string> wanted)
        {
            if (!algorithms.Keys.Any(wanted.Contains))
                return;
            foreach (var key in algorithms.Keys.ToList())
                if (!wanted.Contains(key))
                    algorithms.Remove(key);
        }

        /// <summary>
        /// Call it once subscribers are attached. The queued chunks are replayed in arrival order
        /// outside the lock, and later output goes directly to DataReceived.
        /// </summary>
        public void BeginForwarding()
        {
            byte[][] queued;
            lock (_backlogLock)
            {
                _forwardingOutput = true;
                queued = _backlog.ToArray();
                _backlog.Clear();
            }
            foreach (var chunk in queued)
                DataReceived?.Invoke(chunk);
        }

        /// <summary>
        /// A shell-stream error is always reported, but Closed only follows if the connection has
        /// actually gone down.
        /// </summary>
        private void OnErrorOccurred(object? sender, ExceptionEventArgs e)
        {
            ErrorOccurred?.Invoke(e.Exception.Message);
            FireClosedOnce();
        }
        /// <summary>
        /// The shell stream ending counts as a close even if the SSH client still looks connected.
        /// </summary>
        private void OnClosed(object? sender, EventArgs e)
        {
            if (!_disposed && !_closedFired)
            {
                _closedFired = true;
                Closed?.Invoke();
            }
        }
        /// <summary>
        /// Raises Closed at most once, never after Dispose, and only when IsConnected is false.
        /// </summary>
        private void FireClosedOnce()
        {
            if (!_disposed && !_closedFired && !IsConnected)
            {
                _closedFired = true;
                Closed?.Invoke();
            }
        }

        /// <summary>
        /// The data is expected as UTF-8 and is converted to the terminal encoding before sending.
        /// A failure while the link is down raises Closed and is then rethrown. A failure on a live
        /// link propagates without raising Closed.
        /// </summary>
        public void Write(byte[] data)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            try
            {
                var wire = DecodeInput(data);
                _shell.Write(wire, 0, wire.Length);
                _shell.Flush();
            }
            catch when (!_disposed && !IsConnected)
            {
                FireClosedOnce();
                throw;
            }
        }

        /// <summary>
        /// Does nothing after Dispose, so a resize that comes from the UI during teardown cannot
        /// throw.
        /// </summary>
        public void Resize(uint columns, uint rows, uint pixelWidth = 0, uint pixelHeight = 0)
        {
            if (_disposed)
                return;
            _shell.ChangeWindowSize(columns, rows, pixelWidth, pixelHeight);
        }
        /// <summary>
        /// Runs on its own exec channel, so it does not disturb the interactive shell. It returns
        /// trimmed standard output, or "" when the command throws or gives no result.
        /// </summary>
        private string RunSideCommand(string command)
        {
            try
            {
                using var cmd = _client.CreateCommand(command);
                return cmd.Execute()?.Trim() ?? "";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Examples with home "/home/u" and current directory "/srv/": "" gives "/home/u", "~/a"
        /// gives "/home/u/a", "docs" gives "/srv/docs", and "/etc" stays as it is. With current
        /// directory "/", "docs" gives "/docs". A relative path with no known current directory is
        /// returned unchanged.
        /// </summary>
        public string ResolveRemotePath(string? path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return string.IsNullOrEmpty(HomeDirectory) ? "." : HomeDirectory;
            if (path == "~")
                return string.IsNullOrEmpty(HomeDirectory) ? path : HomeDirectory;
            if (path.StartsWith("~/") || path.StartsWith("~\\"))
                return string.IsNullOrEmpty(HomeDirectory)
                    ? path : HomeDirectory + path[1..];
            if (!path.StartsWith('/') && !string.IsNullOrEmpty(CurrentDirectory))
            {
                var cwd = CurrentDirectory.TrimEnd('/');
                return cwd.Length == 0 ? "/" + path : cwd + "/" + path;
            }
            return path;
        }

        /// <summary>
        /// Opened on first use and then reused until ResetTransports or Dispose. The lock stops two
        /// callers from opening two logins, and it throws ObjectDisposedException after Dispose.
        /// </summary>
        private ScpClient GetScp()
        {
            lock (_scpLock)
            {
                ObjectDisposedException.ThrowIf(_disposed, this);
                if (_scp == null)
                {
                    var info = SshAuth.BuildConnectionInfo(_host, _port, _userName, _authMode, _password, _keyPath, _keyPassphrase);
                    info.Timeout = TimeSpan.FromSeconds(15);
                    // ShellQuote makes SSH.NET quote the remote path before passing it to the
                    // remote scp command, so names with spaces or quotes arrive intact.
                    var scp = new ScpClient(info, RemotePathTransformation.ShellQuote)
                    {
                        KeepAliveInterval = TimeSpan.FromSeconds(30),
                    };
                    scp.Connect();
                    if (!scp.IsConnected)
                    {
                        scp.Dispose();
                        throw new InvalidOperationException("Не удалось открыть SCP-канал.");
                    }
                    scp.ErrorOccurred += (_, args) =>
                        ErrorOccurred?.Invoke("SCP: " + args.Exception.Message);
                    _scp = scp;
                }
                return _scp;
            }
        }

        /// <summary>
        /// Same lazy pattern as GetScp, with a 30-second operation timeout. The client is shared
        /// under _sftpLock, and its errors are forwarded with an "SFTP: " prefix.
        /// </summary>
        private SftpClient GetSftp()
        {
            lock (_sftpLock)
            {
                ObjectDisposedException.ThrowIf(_disposed, this);
                if (_sftp == null)
                {
                    var info = SshAuth.BuildConnectionInfo(_host, _port, _userName, _authMode, _password, _keyPath, _keyPassphrase);
                    info.Timeout = TimeSpan.FromSeconds(15);
                    var sftp = new SftpClient(info)
                    {
                        KeepAliveInterval = TimeSpan.FromSeconds(30),
                        OperationTimeout = TimeSpan.FromSeconds(30),
                    };
                    sftp.Connect();
                    if (!sftp.IsConnected)
                    {
                        sftp.Dispose();
                        throw new InvalidOperationException("Не удалось открыть SFTP-канал.");
                    }
                    sftp.ErrorOccurred += (_, args) =>
                        ErrorOccurred?.Invoke("SFTP: " + args.Exception.Message);
                    _sftp = sftp;
                }
                return _sftp;
            }
        }
        /// <summary>
        /// Lets the static relay helpers reach the other session's transport.
        /// </summary>
        internal IRemoteTransport GetTransport() => _transport;

        /// <summary>
        /// These wrappers only resolve the path, so "~" and relative paths work, and then hand the
        /// call to whichever transport was detected.
        /// </summary>
        public Task<List<FileEntry>> ListDirectoryAsync(string remotePath, CancellationToken cancellationToken = default)
            => _transport.ListDirectoryAsync(ResolveRemotePath(remotePath), cancellationToken);
        public Task MakeDirectoryAsync(string remotePath, CancellationToken cancellationToken = default)
            => _transport.MakeDirectoryAsync(ResolveRemotePath(remotePath), cancellationToken);
        public Task RenameRemoteAsync(string fromPath, string toPath, CancellationToken cancellationToken = default)
            => _transport.RenameAsync(ResolveRemotePath(fromPath), ResolveRemotePath(toPath), cancellationToken);
        public Task<bool> RemoteExistsAsync(string remotePath, CancellationToken cancellationToken = default)
            => _transport.ExistsAsync(ResolveRemotePath(remotePath), cancellationToken);

        public bool PreferShellOps => _preferShellOps;
        /// <summary>
        /// Creates the remote target, then pipes the local tree as a tar stream into "tar -xf -"
        /// running there. Progress reports the running count of tar bytes written, including
        /// headers, not file bytes. Errors come back as (false, message), while cancellation drops
        /// the cached clients and is rethrown.
        /// </summary>
        public async Task<(bool ok, string error)> TryUploadDirectoryStreamAsync(
            string localDirectoryPath, string remoteTargetPath, CancellationToken ct,
            Action<long>? progress = null)
        {
            try
            {
                ObjectDisposedException.ThrowIf(_disposed, this);
                ct.ThrowIfCancellationRequested();
                var remoteRoot = ResolveRemotePath(remoteTargetPath);
                // POSIX single quoting: O'Brien becomes 'O'\''Brien', so the shell sees a single
                // literal word.
                string Quote(string p) => "'" + p.Replace("'", "'\\''") + "'";

                using (var mk = _client.CreateCommand("mkdir -p -- " + Quote(remoteRoot)))
                {
                    mk.CommandTimeout = TimeSpan.FromSeconds(15);
                    mk.Execute();
                    if (!string.IsNullOrWhiteSpace(mk.Error))
                        return (false, "mkdir: " + mk.Error.TrimEnd());
                }

                // "-C" makes the archive's relative names land inside remoteRoot, so the local
                // folder's contents appear there without the folder's own name.
                using var cmd = _client.CreateCommand("tar -xf - -C " + Quote(remoteRoot));
                cmd.CommandTimeout = TimeSpan.FromHours(12);
                var exec = cmd.BeginExecute();
                var input = cmd.CreateInputStream();
                try
                {
                    await WriteLocalTreeToTarAsync(
                            new CountingWriteStream(input, b => progress?.Invoke(b)),
                            localDirectoryPath, ct)
                        .ConfigureAwait(false);
                }
                finally
                {
                    // Closing stdin gives the remote tar its end of input. EndExecute below waits
                    // for the remote command to exit.
                    input.Close();
                }
                cmd.EndExecute(exec);
                // Any text on stderr counts as failure even when tar exits with 0. A zero exit
                // with empty stderr is the only success.
                if (!string.IsNullOrWhiteSpace(cmd.Error))
                    return (false, cmd.Error.TrimEnd());
                if (cmd.ExitStatus != 0)
                    return (false, $"tar завершился с кодом {cmd.ExitStatus}.");
                return (true, "");
            }
            catch (OperationCanceledException)
            {
                ResetTransports();
                throw;
            }
            catch (Exception ex)
            {
                return (false, ex.Message);
            }
        }

        /// <summary>
        /// Runs "tar -cf -" on the remote host and unpacks the stream locally. The archive starts
        /// at the source's last path part, so the result lands in localTargetPath/&lt;name&gt;.
        /// Every failure drops the cached SCP and SFTP clients.
        /// </summary>
        public async Task<(bool ok, string error)> TryDownloadDirectoryStreamAsync(
            string remotePath, string localTargetPath, CancellationToken ct,
            Action<long>? progress = null)
        {
            try
            {
                ObjectDisposedException.ThrowIf(_disposed, this);
                ct.ThrowIfCancellationRequested();
                // Splits the path for tar -C. "/var/log/" gives parent "/var" and base "log".
                // "/etc" gives parent "/" and base "etc". A path with no slash, such as "foo",
                // gives parent "/" and base "foo".
                var resolved = ResolveRemotePath(remotePath).TrimEnd('/');
                int slash = resolved.LastIndexOf('/');
                var srcParent = slash <= 0 ? "/" : resolved[..slash];
                var srcBase = resolved[(slash + 1)..];
                string Quote(string p) => "'" + p.Replace("'", "'\\''") + "'";
                using var cmd = _client.CreateCommand(
                    "tar -cf - -C " + Quote(srcParent) + " -- " + Quote(srcBase));
                cmd.CommandTimeout = TimeSpan.FromHours(12);
                var exec = cmd.BeginExecute();
                await ReadTarStreamToLocalAsync(
                        new CountingReadStream(cmd.OutputStream, progress),
                        localTargetPath, ct)
                    .ConfigureAwait(false);
                // The whole output has been read by the time EndExecute runs, so the exit status
                // and stderr are final.
                cmd.EndExecute(exec);
                if (!string.IsNullOrWhiteSpace(cmd.Error))
                {
                    ResetTransports();
                    return (false, cmd.Error.TrimEnd());
                }
                if (cmd.ExitStatus != 0)
                {
                    ResetTransports();
                    return (false, $"tar завершился с кодом {cmd.ExitStatus}.");
                }
                return (true, "");
            }
            catch (OperationCanceledException)
            {
                ResetTransports();
                throw;
            }
            catch (Exception ex)
            {
                ResetTransports();
                return (false, ex.Message);
            }
        }
        /// <summary>
        /// Unpacks every entry under localTargetPath. Only directories and regular files with data
        /// are created, and links and other entry types are skipped.
        /// </summary>
        private static async Task ReadTarStreamToLocalAsync(Stream source, string localTargetPath,
            CancellationToken ct)
        {
            var root = Path.GetFullPath(localTargetPath);
            // With copyData: false, each entry's data is read directly from the archive stream.
            // That is why each file is copied to disk before the next entry is requested.
            using var reader = new TarReader(source, leaveOpen: false);
            for (; ; )
            {
                var entry = await reader.GetNextEntryAsync(copyData: false, ct).ConfigureAwait(false);
                if (entry == null)
                    break;
                ct.ThrowIfCancellationRequested();
                // GetFullPath collapses ".." parts, so an entry named "../x" resolves outside the
                // root and is skipped by the check below.
                var dest = Path.GetFullPath(Path.Combine(localTargetPath, entry.Name));
                // Both sides get a trailing separator, so a target of "C:\t\ab" is not taken as
                // lying inside root "C:\t\a", while the root itself passes. Case is ignored when
                // comparing.
                if (!(dest + Path.DirectorySeparatorChar).StartsWith(
                        root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    continue;        // путь вне корня — пропускаем
                // Existing local files are overwritten by File.Create. Parent folders are created
                // for files as well, in case the archive has no directory entry for them.
                switch (entry.EntryType)
                {
                    case TarEntryType.Directory:
                        Directory.CreateDirectory(dest);
                        break;
                    case TarEntryType.RegularFile when entry.DataStream != null:
                        Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                        await using (var output = File.Create(dest))
                        {
                            var buffer = new byte[262144];
                            int read;
                            while ((read = await entry.DataStream.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
                            {
                                await output.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                                ct.ThrowIfCancellationRequested();
                            }
                        }
                        break;
                }
            }
        }
        /// <summary>
        /// Writes rootPath's contents as a PAX tar with '/'-separated relative names, walking the
        /// tree with an explicit stack instead of recursion. Each directory entry is written when
        /// it is found, before its contents, and file entries that are reparse points are left out.
        /// </summary>
        private static async Task WriteLocalTreeToTarAsync(Stream output, string rootPath, CancellationToken ct)
        {
            // AttributesToSkip = None also includes hidden and system entries, which the default
            // options would skip. Folders that cannot be read are passed over instead of throwing.
            var options = new EnumerationOptions
            {
                RecurseSubdirectories = false,
                IgnoreInaccessible = true,
                AttributesToSkip = FileAttributes.None,
            };
            // The PAX format stores long names and large sizes in extended headers, so deep trees
            // and big files fit in the archive.
            var writer = new TarWriter(output, TarEntryFormat.Pax, leaveOpen: false);
            try
            {
                // Each stack item pairs a folder with its path relative to the root. The root's
                // relative path is "", so its children are named without a leading slash.
                var pending = new Stack<(DirectoryInfo dir, string relBase)>();
                pending.Push((new DirectoryInfo(rootPath), ""));
                while (pending.Count > 0)
                {
                    ct.ThrowIfCancellationRequested();
                    var (dir, relBase) = pending.Pop();
                    foreach (var info in dir.EnumerateFileSystemInfos("*", options))
                    {
                        ct.ThrowIfCancellationRequested();
                        var rel = relBase.Length == 0 ? info.Name : relBase + "/" + info.Name;
                        switch (info)
                        {
                            case DirectoryInfo subDir:
                                pending.Push((subDir, rel));
                                var dirEntry = new PaxTarEntry(TarEntryType.Directory, rel)
                                {
                                    ModificationTime = new DateTimeOffset(subDir.LastWriteTimeUtc),
                                };
                                writer.WriteEntry(dirEntry);
                                break;
                            case FileInfo fileInfo
                                when !fileInfo.Attributes.HasFlag(FileAttributes.ReparsePoint):
                                await writer.WriteEntryAsync(fileInfo.FullName, rel, ct).ConfigureAwait(false);
                                break;
                        }
                    }
                }
            }
            finally
            {
                // Disposing the writer ends the archive, even when an exception or cancellation
                // ends the walk, and closes the stream it was given.
                writer.Dispose();
            }
        }

        /// <summary>
        /// When shell ops are enabled and the transport is SFTP, it first tries "rm -f" or "rm
        /// -rf". A zero exit returns at once; any failure falls through to the transport's delete.
        /// Since rm -f exits with 0 for a missing path, deleting a path that does not exist counts
        /// as success on that route.
        /// </summary>
        public async Task DeleteEntryAsync(string remotePath, bool recursive, CancellationToken cancellationToken = default)
        {
            var resolved = ResolveRemotePath(remotePath);
            if (_preferShellOps && GlobalPreferShellOps && _transport is SftpTransport)
            {
                try
                {
                    using (var cmd = _client.CreateCommand(
                        $"rm -{(recursive ? "r" : "")}f -- '{resolved.Replace("'", "'\\''")}'"))
                    {
                        cmd.CommandTimeout = TimeSpan.FromSeconds(30);
                        cmd.Execute();
                        if (cmd.ExitStatus == 0)
                            return;
                    }
                }
                catch
                {
                }
            }
            // Reached on the shell transport, when shell ops are off, or after the rm attempt
            // failed.
            await _transport.DeleteAsync(resolved, recursive, cancellationToken).ConfigureAwait(false);
        }
        /// <summary>
        /// Runs one command and fails with stderr text, or with the exit code when stderr is empty.
        /// Any stderr output fails it even when the exit status is 0.
        /// </summary>
        private Task ExecFileCommandAsync(string commandLine, CancellationToken ct)
            => Task.Run(() =>
            {
                ObjectDisposedException.ThrowIf(_disposed, this);
                using var cmd = _client.CreateCommand(commandLine);
                cmd.CommandTimeout = TimeSpan.FromSeconds(20);
                cmd.Execute();
                if (!string.IsNullOrWhiteSpace(cmd.Error))
                    throw new InvalidOperationException(cmd.Error.TrimEnd());
                if (cmd.ExitStatus != 0)
                    throw new InvalidOperationException($"Код выхода {cmd.ExitStatus}.");
            }, ct);

        private static string QuotePath(string path) => "'" + path.Replace("'", "'\\''") + "'";
        /// <summary>
        /// Returns the total size in bytes, or null. It tries the apparent size with "du -sb"
        /// first, then falls back to "du -sk" times 1024. Example: output "12\t/x" from -sk gives
        /// 12288. An exec exception returns null at once without trying the second command.
        /// </summary>
        public Task<long?> GetRemoteDirSizeAsync(string remotePath, CancellationToken cancellationToken = default) =>
            Task.Run<long?>(() =>
            {
                ObjectDisposedException.ThrowIf(_disposed, this);
                var quoted = QuotePath(ResolveRemotePath(remotePath));
                foreach (var (cmdLine, blockBytes) in new (string cmd, long block)[]
                {
                    ($"du -sb --apparent-size {quoted} 2>/dev/null", 1),
                    ($"du -sk {quoted} 2>/dev/null", 1024),
                })
                {
                    using var cmd = _client.CreateCommand(cmdLine);
                    cmd.CommandTimeout = TimeSpan.FromSeconds(30);
                    try
                    {
                        cmd.Execute();
                    }
                    catch
                    {
                        return null;
                    }
                    if (cmd.ExitStatus != 0 || string.IsNullOrWhiteSpace(cmd.Result))
                        continue;
                    // Splitting on whitespace into at most two parts keeps only the leading number
                    // and ignores the path that du prints after it.
                    if (long.TryParse(cmd.Result.Trim().Split((char[]?)null, 2)[0], out var units))
                        return units * blockBytes;
                }
                return null;
            }, cancellationToken);

        /// <summary>
        /// Parses "stat -c '%a|%U|%G'" output such as "755|root|wheel" into mode, owner and group.
        /// An error, empty output, or any number of fields other than three gives null.
        /// </summary>
        public Task<(string octal, string owner, string group)?> StatEntryAsync(
            string remotePath, CancellationToken cancellationToken = default) =>
            Task.Run<(string, string, string)?>(() =>
            {
                ObjectDisposedException.ThrowIf(_disposed, this);
                try
                {
                    using var cmd = _client.CreateCommand(
                        "stat -c '%a|%U|%G' -- " + QuotePath(ResolveRemotePath(remotePath)));
                    cmd.CommandTimeout = TimeSpan.FromSeconds(5);
                    var output = cmd.Execute()?.Trim();
                    if (string.IsNullOrEmpty(output))
                        return null;
                    var parts = output.Split('|');
                    return parts.Length == 3 ? (parts[0], parts[1], parts[2]) : null;
                }
                catch
                {
                    return null;
                }
            }, cancellationToken);

        /// <summary>
        /// The mode must be 3 or 4 octal digits, such as "644" or "2755". Anything else throws
        /// synchronously, before any command is started.
        /// </summary>
        public Task ChangePermissionsAsync(string remotePath, string octal, bool recursive,
            CancellationToken cancellationToken = default)
        {
            if (!Regex.IsMatch(octal, "^[0-7]{3,4}$"))
                throw new InvalidOperationException("Неверный октал: «" + octal + "».");
            var quoted = QuotePath(ResolveRemotePath(remotePath));
            return ExecFileCommandAsync($"chmod {(recursive ? "-R " : "")}{octal} -- {quoted}",
                cancellationToken);
        }

        /// <summary>
        /// Values are trimmed, and both being empty is a no-op. Only the owner gives "'u'", only
        /// the group gives ":'g'", and both give "'u':'g'", with the colon left outside the quotes
        /// so chown still sees it.
        /// </summary>
        public Task ChangeOwnerAsync(string remotePath, string owner, string group, bool recursive,
            CancellationToken cancellationToken = default)
        {
            owner = owner.Trim(); group = group.Trim();
            if (owner.Length == 0 && group.Length == 0)
                return Task.CompletedTask;
            string spec = owner.Length > 0 && group.Length > 0 ? QuoteName(owner) + ":" + QuoteName(group)
                         : owner.Length > 0 ? QuoteName(owner) : ":" + QuoteName(group);
            var quoted = QuotePath(ResolveRemotePath(remotePath));
            return ExecFileCommandAsync($"chown {(recursive ? "-R " : "")}{spec} -- {quoted}", cancellationToken);
        }
        private static string QuoteName(string name) => "'" + name.Replace("'", "'\\''") + "'";

        public Task<FileEntry?> GetRemoteInfoAsync(string remotePath, CancellationToken cancellationToken = default)
            => _transport.GetInfoAsync(ResolveRemotePath(remotePath), cancellationToken);

        /// <summary>
        /// Copies a file or folder into targetDirectory under its own name and reports how it was
        /// done: "cp -a", "sftp" or "shell".
        /// </summary>
        public Task<string> CopyWithinServerAsync(string sourcePath, string targetDirectory,
            CancellationToken cancellationToken = default)
            => Task.Run(() =>
            {

                var src = ResolveRemotePath(sourcePath);
                var dstDir = ResolveRemotePath(targetDirectory).TrimEnd('/');
                // Takes the last non-empty part of the source path, so "/a/b/" gives "b".
                var baseName = src.Split('/', StringSplitOptions.RemoveEmptyEntries)[^1];
                var dst = dstDir + "/" + baseName;
                // Stops a folder from being copied onto itself or into its own subtree. Example:
                // src "/a" with target "/a" gives dst "/a/a", which starts with "/a/", so the copy
                // is refused.
                if (dst == src || dst.StartsWith(src + "/"))
                    throw new InvalidOperationException("Нельзя копировать папку саму в себя.");
                // A failed cp is not reported. The copy silently moves on to the transport route,
                // so a partly copied tree from cp may be copied over again.
                if (_preferShellOps && GlobalPreferShellOps && TryShellCopy(src, dstDir, out _))
                    return "cp -a";
                CopyViaTransport(_transport, src, dst, cancellationToken);
                return SftpAvailable ? "sftp" : "shell";
            }, cancellationToken);
        private static void CopyViaTransport(IRemoteTransport transport, string src, string dst,
            CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            // A directory is copied by creating it and then recursing through its children. A file
            // is streamed from src to dst on the same server through the transport.
            var info = transport.GetInfoAsync(src, ct).GetAwaiter().GetResult()
                ?? throw new InvalidOperationException("Источник не найден: " + src);
            if (!info.IsDirectory)
            {
                using var input = transport.OpenRead(src);
                using var output = transport.OpenWrite(dst);
                input.CopyTo(output);
                return;
            }
            transport.MakeDirectoryAsync(dst, ct).GetAwaiter().GetResult();
            foreach (var child in transport.ListDirectoryAsync(src, ct).GetAwaiter().GetResult())
            {
                ct.ThrowIfCancellationRequested();
                CopyViaTransport(transport, child.FullPath, dst + "/" + child.Name, ct);
            }
        }
        /// <summary>
        /// The target folder is passed as the last argument, so cp puts the source inside it under
        /// the source's own name. cp -a keeps modes, times and links. It fails on any stderr output
        /// or on a nonzero exit, with a 30-minute limit.
        /// </summary>
        private bool TryShellCopy(string remoteSourcePath, string remoteTargetDirectory, out string error)
        {
            try
            {
                // Both paths are single-quoted with ' escaped, and "--" stops names that start
                // with '-' from being read as options.
                var cmdText = "cp -a -- '" + remoteSourcePath.Replace("'", "'\\''") +
                              "' '" + remoteTargetDirectory.Replace("'", "'\\''") + "'";
                using var cmd = _client.CreateCommand(cmdText);
                cmd.CommandTimeout = TimeSpan.FromMinutes(30);
                cmd.Execute();
                if (!string.IsNullOrWhiteSpace(cmd.Error))
                {
                    error = cmd.Error.TrimEnd();
                    return false;
                }
                if (cmd.ExitStatus != 0)
                {
                    error = $"cp завершился с кодом {cmd.ExitStatus}.";
                    return false;
                }
                error = "";
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }
        /// <summary>
        /// Streams data through this process between two sessions' transports, using 256 KiB reads.
        /// progress receives (bytes sent, source length) for the current file, and cumulative
        /// receives the running total for the whole job. Cancellation drops both sessions' cached
        /// clients before it is rethrown, while other errors reach the caller unchanged.
        /// </summary>
        public static Task RelayToAsync(SshTerminalSession fromSession, string fromPath,
            SshTerminalSession toSession, string toPath, bool isDirectory,
            CancellationToken ct,
            Action<long, long>? progress = null,
            Action<long>? cumulative = null)
            => Task.Run(() =>
            {
                try
                {
                    var srcTransport = fromSession.GetTransport();
                    var dstTransport = toSession.GetTransport();
                    var cumulativeBytes = 0L;
                    if (isDirectory)
                        RelayDirectory(fromSession.ResolveRemotePath(fromPath),
                                       toSession.ResolveRemotePath(toPath),
                                       srcTransport, dstTransport, ref cumulativeBytes);
                    else
                        RelayFile(fromSession.ResolveRemotePath(fromPath),
                                  toSession.ResolveRemotePath(toPath),
                                  srcTransport, dstTransport, ref cumulativeBytes);
                }
                catch (OperationCanceledException)
                {
                    fromSession.ResetTransports();
                    toSession.ResetTransports();
                    throw;
                }
                void RelayFile(string srcPath, string dstPath, IRemoteTransport srcTransport,
                    IRemoteTransport dstTransport, ref long cumulativeBytes)
                {
                    using var src = srcTransport.OpenRead(srcPath);
                    using var dst = dstTransport.OpenWrite(dstPath);
                    long total = src.Length;
                    long sent = 0;
                    var buffer = new byte[262144];
                    int read;
                    while ((read = src.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        ct.ThrowIfCancellationRequested();
                        dst.Write(buffer, 0, read);
                        sent += read;
                        cumulativeBytes += read;
                        progress?.Invoke(sent, total);
                        cumulative?.Invoke(cumulativeBytes);
                    }
                }
                void RelayDirectory(string srcPath, string dstPath, IRemoteTransport srcTransport,
                    IRemoteTransport dstTransport, ref long cumulativeBytes)
                {
                    ct.ThrowIfCancellationRequested();
                    var info = srcTransport.GetInfoAsync(srcPath, ct).GetAwaiter().GetResult();
                    // A missing entry, a non-directory, or one whose attributes string starts with
                    // 'l' (a link) is handed to RelayFile instead of being walked into as a
                    // folder.
                    if (info == null || !info.IsDirectory || info.Attributes.StartsWith('l'))
                    {
                        RelayFile(srcPath, dstPath, srcTransport, dstTransport, ref cumulativeBytes);
                        return;
                    }
                    // Existing destination folders are reused, so relaying into a partly filled
                    // tree merges into it.
                    if (!dstTransport.ExistsAsync(dstPath, ct).GetAwaiter().GetResult())
                        dstTransport.MakeDirectoryAsync(dstPath, ct).GetAwaiter().GetResult();
                    foreach (var child in srcTransport.ListDirectoryAsync(srcPath, ct).GetAwaiter().GetResult())
                        RelayDirectory(child.FullPath, dstPath + "/" + child.Name,
                                       srcTransport, dstTransport, ref cumulativeBytes);
                }
            }, ct);
        /// <summary>
        /// Runs "tar -cf" on the source host and "tar -xf" on the destination and pumps the archive
        /// between them. Failures come back as (false, message) prefixed by side, a stall of more
        /// than 30 seconds gives its own message, and user cancellation is rethrown.
        /// </summary>
        public static async Task<(bool ok, string error)> TryRelayViaTarAsync(
            SshTerminalSession fromSession, string fromPath,
            SshTerminalSession toSession, string toPath,
            CancellationToken ct, Action<long>? progress = null)
        {
            // A stall means 30 seconds without a chunk being written to the destination.
            const long StallTimeoutMs = 30_000;
            using var stallCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            var stallToken = stallCts.Token;
            long lastActivityRaw = Stopwatch.GetTimestamp();
            Stream? dstInput = null;
            SshCommand? srcCmd = null, dstCmd = null;

            try
            {
                ObjectDisposedException.ThrowIf(fromSession._disposed, fromSession);
                ObjectDisposedException.ThrowIf(toSession._disposed, toSession);
                ct.ThrowIfCancellationRequested();
                // On user cancellation, closing the input and disposing both commands unblocks any
                // read or write still waiting on the SSH channels.
                using var cancelRegistration = ct.Register(() =>
                {
                    try
                    {
                        dstInput?.Close();
                    }
                    catch
                    {
                    }
                    try
                    {
                        srcCmd?.Dispose();
                    }
                    catch
                    {
                    }
                    try
                    {
                        dstCmd?.Dispose();
                    }
                    catch
                    {
                    }
                });
                // The watchdog checks every 5 seconds, so a stall is seen between 30 and 35
                // seconds after the last write. Example: with the last write at t=0, the check at
                // t=30 sees a gap of not more than 30 s, and the check at t=35 aborts.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        while (!stallToken.IsCancellationRequested)
                        {
                            await Task.Delay(5000, stallToken).ConfigureAwait(false);
                            double gap = Stopwatch.GetElapsedTime(
                                Volatile.Read(ref lastActivityRaw)).TotalMilliseconds;
                            // It tears down the streams first to unblock the pump, then cancels
                            // stallCts so that the catch clause below can tell a stall from a user
                            // cancel.
                            if (gap > StallTimeoutMs)
                            {
                                try { dstInput?.Close(); } catch { }
                                try { srcCmd?.Dispose(); } catch { }
                                try { dstCmd?.Dispose(); } catch { }
                                await stallCts.CancelAsync().ConfigureAwait(false);
                                return;
                            }
                        }
                    }
                    catch (OperationCanceledException)
                    {
                    }
                    catch (ObjectDisposedException)
                    {
                    }
                }, stallToken);
                var resolvedSrc = fromSession.ResolveRemotePath(fromPath);
                var resolvedDst = toSession.ResolveRemotePath(toPath);

                // The source is split the same way as in TryDownloadDirectoryStreamAsync. Only the
                // parent of the destination is used, so the result is named after the source.
                // Relaying "/data/logs" to "/backup/old" creates "/backup/logs".
                var resolvedSrcTrimmed = resolvedSrc.TrimEnd('/');
                int s = resolvedSrcTrimmed.LastIndexOf('/');
                string Quote(string p) => "'" + p.Replace("'", "'\\''") + "'";
                var srcParent = s <= 0 ? "/" : resolvedSrcTrimmed[..s];
                var srcBase = resolvedSrcTrimmed[(s + 1)..];

                var resolvedDstTrimmed = resolvedDst.TrimEnd('/');
                int d = resolvedDstTrimmed.LastIndexOf('/');
                var dstParent = d <= 0 ? "/" : resolvedDstTrimmed[..d];

                // Creates the destination parent on the target session. Failure is judged by
                // stderr text only.
                using (var mk = toSession._client.CreateCommand("mkdir -p -- " + Quote(dstParent)))
                {
                    mk.CommandTimeout = TimeSpan.FromSeconds(15);
                    mk.Execute();
                    if (!string.IsNullOrWhiteSpace(mk.Error))
                        return (false, "mkdir: " + mk.Error.TrimEnd());
                }

                // The receiving tar is started, and its stdin opened, before the sender starts, so
                // output from the source has somewhere to go.
                dstCmd = toSession._client.CreateCommand("tar -xf - -C " + Quote(dstParent));
                dstCmd.CommandTimeout = TimeSpan.FromHours(12);
                var dstExec = dstCmd.BeginExecute();
                dstInput = dstCmd.CreateInputStream();

                srcCmd = fromSession._client.CreateCommand(
                    "tar -cf - -C " + Quote(srcParent) + " " + Quote(srcBase));
                srcCmd.CommandTimeout = TimeSpan.FromHours(12);
                var srcExec = srcCmd.BeginExecute();

                // The producer reads tar output from the source host while this loop writes it to
                // the destination, so a slow side does not stall reads on the other. The channel
                // holds at most 16 chunks (4 MiB); a source that outruns the destination waits.
                var channel = Channel.CreateBounded<byte[]>(
                    new BoundedChannelOptions(16) { SingleReader = true, SingleWriter = true });
                long sent = 0;
                Exception? producerError = null;
                // The producer ends on end of stream (a read of 0) or on an error. In both cases
                // it completes the channel so that the write loop stops.
                Task producer = Task.Run(async () =>
                {
                    try
                    {
                        var buf = new byte[262144];
                        for (; ; )
                        {
                            ct.ThrowIfCancellationRequested();
                            var got = await srcCmd.OutputStream.ReadAsync(buf, 0, buf.Length, ct).ConfigureAwait(false);
                            if (got <= 0)
                                break;
                            // The channel keeps references, so a full buffer is handed over as is
                            // and a new one is allocated. A short read is copied into an array of
                            // exactly that size.
                            var chunk = got == buf.Length ? buf : buf[..got];
                            await channel.Writer.WriteAsync(chunk, ct).ConfigureAwait(false);
                            buf = new byte[262144];
                        }
                    }
                    catch (Exception pex)
                    {
                        producerError = pex;
                    }
                    finally
                    {
                        channel.Writer.Complete(producerError);
                    }
                }, ct);

                // Writes each chunk to the destination and records the activity time used by the
                // watchdog, then reports the running byte count.
                while (await channel.Reader.WaitToReadAsync(ct).ConfigureAwait(false))
                {
                    while (channel.Reader.TryRead(out var chunk))
                    {
                        try
                        {
                            await dstInput.WriteAsync(chunk, 0, chunk.Length, ct).ConfigureAwait(false);
                        }
                        catch (OperationCanceledException)
                        {
                            throw;
                        }
                        catch when (ct.IsCancellationRequested || stallCts.IsCancellationRequested)
                        {
                            // Once either token has fired, a write failure caused by the teardown
                            // is turned into cancellation tied to the token that fired, which the
                            // catch filters then tell apart.
                            throw new OperationCanceledException(
                                ct.IsCancellationRequested ? ct : stallToken);
                        }
                        sent += chunk.Length;
                        Volatile.Write(ref lastActivityRaw, Stopwatch.GetTimestamp());
                        progress?.Invoke(sent);
                    }
                }
                // A producer failure is reported as a source failure before any exit codes are
                // checked.
                await producer.ConfigureAwait(false);
                if (producerError != null)
                    return (false, "источник: " + producerError.Message);
                // Closing stdin sends EOF so that the receiving tar can finish. It is set to null
                // so that the finally block does not close it again.
                dstInput.Close();
                dstInput = null;

                dstCmd.EndExecute(dstExec);
                srcCmd.EndExecute(srcExec);
                // Checks run in order: source stderr, destination stderr, then source and
                // destination exit codes. The first one that fails decides the message.
                if (!string.IsNullOrWhiteSpace(srcCmd.Error))
                    return (false, "источник: " + srcCmd.Error.TrimEnd());
                if (!string.IsNullOrWhiteSpace(dstCmd.Error))
                    return (false, "приёмник: " + dstCmd.Error.TrimEnd());
                if (srcCmd.ExitStatus != 0)
                    return (false, $"источник: код {srcCmd.ExitStatus}.");
                if (dstCmd.ExitStatus != 0)
                    return (false, $"приёмник: код {dstCmd.ExitStatus}.");
                return (true, "");
            }
            catch (OperationCanceledException) when (stallCts.IsCancellationRequested && !ct.IsCancellationRequested)
            {
                // Only cancellation from the watchdog, without a user cancel, becomes a result. A
                // user cancel is rethrown by the next clause.
                return (false, "зависло (>30с без прогресса)");
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                return (false, ex.Message);
            }
            finally
            {
                // Stops the watchdog.
                stallCts.Cancel();
                try
                {
                    dstInput?.Close();
                }
                catch
                {
                }
                srcCmd?.Dispose();
                dstCmd?.Dispose();
            }
        }
        /// <summary>
        /// Uploads one file via SCP to remoteDirectory/name, where the name defaults to the local
        /// file name. Cancellation stops at the next read of the wrapped stream, and any error
        /// after that point drops the cached clients and becomes OperationCanceledException.
        /// </summary>
        public Task UploadFileAsync(string localFilePath, string remoteDirectory, string? remoteFileName = null,
            CancellationToken cancellationToken = default, Action<long>? progress = null)
            => Task.Run(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                var fileName = string.IsNullOrEmpty(remoteFileName)
                    ? Path.GetFileName(localFilePath)
                    : remoteFileName;
                var targetDir = ResolveRemotePath(remoteDirectory);
                var remotePath = targetDir.EndsWith('/') ? targetDir + fileName : targetDir + "/" + fileName;
                var scp = GetScp();
                FileStream fileStream;
                try
                {
                    // The share flags allow the file to be opened while another program has it
                    // open for writing or deleting. A failure to open is rethrown with the file
                    // name, and an IOException is described as the file being in use.
                    fileStream = new FileStream(localFilePath, FileMode.Open, FileAccess.Read,
                        FileShare.Read | FileShare.Write | FileShare.Delete);
                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException($"Локальный файл «{fileName}» недоступен: " +
                        (ex is IOException ? "занят другим приложением." : ex.Message), ex);
                }
                using (fileStream)
                {
                    EventHandler<ScpUploadEventArgs>? progressHandler = null;
                    if (progress != null)
                    {
                        var total = fileStream.Length;
                        // Progress is capped at the local length measured when the file was
                        // opened.
                        progressHandler = (_, args) =>
                            progress(Math.Min(args.Uploaded, total));
                        scp.Uploading += progressHandler;
                    }
                    try
                    {
                        scp.Upload(new CancellableReadStream(fileStream, cancellationToken), remotePath);
                    }
                    catch (Exception ex) when (cancellationToken.IsCancellationRequested)
                    {
                        // Disposes the SCP client that the cancelled upload left in an unknown
                        // state, so the next call opens a fresh one.
                        ResetTransports();
                        throw new OperationCanceledException("Передача остановлена пользователем.", ex);
                    }
                    finally
                    {
                        if (progressHandler != null)
                            scp.Uploading -= progressHandler;
                    }
                }
            }, cancellationToken);
        /// <summary>
        /// Sends a local folder into remoteTargetPath. It returns the relative paths that were
        /// skipped (linked files and failed files), and either callback can stop the work by
        /// returning false. The tar stream is tried first when both switches allow it. Otherwise,
        /// or when tar fails, the folders are created and each file is sent by SCP, with one retry
        /// on a fresh client.
        /// </summary>
        public Task<IReadOnlyList<string>> UploadDirectoryAsync(
            string localDirectoryPath, string remoteTargetPath,
            TransferFailureHandler? onFileFailed = null,
            TransferFailureHandler? onLinkSkipped = null,
            CancellationToken cancellationToken = default,
            Action<long>? progress = null)
            => Task.Run(async () =>
            {
                static void MkRemoteDir(SshTerminalSession session, string remoteDir)
                {
                    using var cmd = session._client.CreateCommand(
                        "mkdir -p -- '" + remoteDir.Replace("'", "'\\''") + "'");
                    cmd.CommandTimeout = TimeSpan.FromSeconds(15);
                    cmd.Execute();
                    if (!string.IsNullOrWhiteSpace(cmd.Error))
                        throw new InvalidOperationException(cmd.Error.TrimEnd());
                }
                var skipped = new List<string>();
                var options = new EnumerationOptions
                {
                    RecurseSubdirectories = false,
                    IgnoreInaccessible = true,
                    AttributesToSkip = FileAttributes.None,
                };
                var filePaths = new List<string>();
                var subDirs = new List<string>();
                var fileInfos = new List<FileInfo>();
                var pending = new Stack<(DirectoryInfo dir, string relBase)>();
                pending.Push((new DirectoryInfo(localDirectoryPath), ""));
                // The scan runs once, before any transfer. Subfolders and files are recorded in
                // discovery order, so every parent folder comes before its children in subDirs.
                while (pending.Count > 0)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var (dir, relBase) = pending.Pop();
                    foreach (var info in dir.EnumerateFileSystemInfos("*", options))
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        var rel = relBase.Length == 0 ? info.Name : relBase + "/" + info.Name;
                        if (info is DirectoryInfo subDir)
                        {
                            pending.Push((subDir, rel));
                            subDirs.Add(rel);
                        }
                        else if (info is FileInfo fi)
                        {
                            if (fi.Attributes.HasFlag(FileAttributes.ReparsePoint))
                            {
                                skipped.Add(rel);
                                // A false answer only leaves the listing of the current folder;
                                // folders still on the stack are scanned anyway.
                                if (onLinkSkipped != null && !await onLinkSkipped(rel, "Символьная ссылка — в папке пропущена.").ConfigureAwait(false))
                                    break;
                                continue;
                            }
                            filePaths.Add(rel);
                            fileInfos.Add(fi);
                        }
                    }
                }
                // On success the tar route returns the skipped list at once, which here holds only
                // the linked files found by the scan. On failure it reports through ErrorOccurred
                // and moves on to per-file upload.
                if (PreferShellOps && PreferTarUpload)
                {
                    ResetTransports();
                    var (tarOk, tarError) = await TryUploadDirectoryStreamAsync(
                        localDirectoryPath, remoteTargetPath, cancellationToken, progress).ConfigureAwait(false);
                    if (tarOk)
                        return skipped as IReadOnlyList<string>;
                    ErrorOccurred?.Invoke("Потоковая передача папки недоступна (" + tarError +
                                          "), перехожу на поштучную передачу.");
                }
                var rootPath = ResolveRemotePath(remoteTargetPath);
                // Creating every folder up front means empty folders exist too, and each SCP
                // upload can rely on its parent existing.
                MkRemoteDir(this, rootPath);
                foreach (var rel in subDirs)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    MkRemoteDir(this, rootPath + "/" + rel);
                }

                {
                    // The SCP client can be replaced after a reset, so the progress handler is
                    // moved to each new client and removed only from the last one.
                    var scp = GetScp();
                    var wantsProgress = progress != null;
                    long completedBytes = 0;
                    EventHandler<ScpUploadEventArgs>? uploadingHandler = null;
                    if (wantsProgress)
                    {
                        // Reports finished files plus the current file's progress. Example:
                        // finished files of 1000 and 2000 bytes and 500 bytes of the third give
                        // 3500.
                        uploadingHandler = (_, args) => progress!(completedBytes + args.Uploaded);
                        scp.Uploading += uploadingHandler;
                    }
                    try
                    {
                        for (var i = 0; i < filePaths.Count; i++)
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            // fileDirPath is the file's remote parent, used to create it again
                            // before the retry.
                            var scpTarget = rootPath + "/" + filePaths[i];
                            int j = scpTarget.LastIndexOf('/');
                            var fileDirPath = j <= 0 ? "/" : scpTarget[..j];
                            try
                            {
                                using var localFile = fileInfos[i].OpenRead();
                                scp.Upload(new CancellableReadStream(localFile, cancellationToken), scpTarget);
                            }
                            catch (Exception ex) when (cancellationToken.IsCancellationRequested)
                            {
                                ResetTransports();
                                throw new OperationCanceledException("Копирование остановлено пользователем.", ex);
                            }
                            catch (Exception ex)
                            {
                                skipped.Add(filePaths[i]);
                                if (onFileFailed != null && !await onFileFailed(filePaths[i], ex.Message).ConfigureAwait(false))
                                    break;
                                try
                                {
                                    ResetTransports();
                                    scp = GetScp();
                                    if (wantsProgress)
                                        scp.Uploading += uploadingHandler!;
                                    MkRemoteDir(this, fileDirPath);
                                    using (var localFile = fileInfos[i].OpenRead())
                                        scp.Upload(new CancellableReadStream(localFile, cancellationToken), scpTarget);
                                    // A successful retry removes the file from the skipped list
                                    // again.
                                    if (!skipped.Remove(filePaths[i]) && onLinkSkipped != null)
                                        if (!await onLinkSkipped(filePaths[i], "Копия удалась — снимаю пометку о пропуске.").ConfigureAwait(false))
                                            break;
                                }
                                catch (Exception retryEx)
                                {
                                    // The next file goes through a fresh client too, not the one
                                    // that the reset has just disposed.
                                    ResetTransports();
                                    scp = GetScp();
                                    if (wantsProgress)
                                        scp.Uploading += uploadingHandler!;
                                    if (onFileFailed != null && !await onFileFailed(filePaths[i], "Повтор не удался: " + retryEx.Message).ConfigureAwait(false))
                                        break;
                                }
                            }
                            if (wantsProgress)
                            {
                                // The length is added whether the file succeeded or was skipped,
                                // so progress keeps moving toward the total.
                                completedBytes += fileInfos[i].Length;
                            }
                        }
                    }
                    finally
                    {
                        if (uploadingHandler != null)
                            scp.Uploading -= uploadingHandler;
                    }
                }
                return skipped as IReadOnlyList<string>;
            }, cancellationToken);
        /// <summary>
        /// Finds which of the names exist in remoteDirectory and maps each to (is directory, size,
        /// local modification time). Unknown names are absent from the result. A name that ls finds
        /// but stat does not describe keeps (false, 0, DateTime.MinValue). Errors go to
        /// ErrorOccurred and return what was collected so far.
        /// </summary>
        public Task<Dictionary<string, (bool isDirectory, long size, DateTime modified)>>
            GetExistingEntriesAsync(string remoteDirectory, IEnumerable<string> names)
        {
            // The names are copied before the task starts, so a lazy sequence is read on the
            // calling thread, and only once.
            var nameList = names.ToList();
            return Task.Run(() =>
            {
                var entries = new Dictionary<string, (bool isDirectory, long size, DateTime modified)>();
                if (nameList.Count == 0)
                    return entries;
                try
                {
                    ObjectDisposedException.ThrowIf(_disposed, this);
                    var normalized = ResolveRemotePath(remoteDirectory);
                    // If cd fails, ls does not run and nothing is found. ls -1d prints only the
                    // names that exist, one per line, and names folders as they are instead of
                    // listing their contents.
                    var cdTo = $"cd '{normalized.Replace("'", "'\\''")}' 2>/dev/null && ls -1d --";
                    var sb = new StringBuilder(cdTo);
                    foreach (var n in nameList)
                        sb.Append(" '").Append(n.Replace("'", "'\\''")).Append('\'');
                    using (var cmd = _client.CreateCommand(sb.ToString()))
                    {
                        cmd.CommandTimeout = TimeSpan.FromSeconds(5);
                        foreach (var line in (cmd.Execute() ?? "").Split('\n'))
                        {
                            var name = line.TrimEnd('\r').Trim();
                            if (name.Length > 0 && !entries.ContainsKey(name))
                                entries[name] = (false, 0L, DateTime.MinValue);
                        }
                    }
                    // With no matches, the stat call is skipped.
                    if (entries.Count == 0)
                        return entries;
                    var realDir = ResolveRemotePath(remoteDirectory).TrimEnd('/');
                    // stat prints name, mode string, size and mtime separated by tabs (--printf,
                    // since -c leaves "\\t" as it is). %n echoes the full path given, so the
                    // directory part is cut off and the details go under the short name from ls.
                    var statSb = new StringBuilder("stat --printf '%n\\t%A\\t%s\\t%Y\\n' --");
                    foreach (var n in entries.Keys.ToList())
                    {
                        var full = realDir + "/" + n;
                        statSb.Append(" '").Append(full.Replace("'", "'\\''")).Append('\'');
                    }
                    using (var cmd = _client.CreateCommand(statSb.ToString()))
                    {
                        cmd.CommandTimeout = TimeSpan.FromSeconds(5);
                        foreach (var line in (cmd.Execute() ?? "").Split('\n'))
                        {
                            var parts = line.TrimEnd('\r').Split('\t');
                            if (parts.Length < 4 || string.IsNullOrEmpty(parts[0]))
                                continue;
                            // Fields that do not parse stay at 0, so the size becomes 0 and the
                            // time becomes the Unix epoch.
                            long.TryParse(parts[2], out var size);
                            long.TryParse(parts[3], out var epoch);
                            bool isDir = parts[1].Length > 0 && parts[1][0] == 'd';
                            // The folder prefix and its slash are cut off. Example: realDir "/srv"
                            // and "%n" output "/srv/a.txt" give the key "a.txt". For the root,
                            // realDir is "", so "/a" gives "a".
                            entries[parts[0][(realDir.Length + 1)..]] = (isDir, size, DateTimeOffset.FromUnixTimeSeconds(epoch).LocalDateTime);
                        }
                    }
                }
                catch (Exception ex)
                {
                    ErrorOccurred?.Invoke("Проверка конфликтов не удалась: " + ex.Message);
                }
                return entries;
            });
        }
        /// <summary>
        /// Downloads through the detected transport. A folder is created locally and filled
        /// recursively; for a file only its local parent is created. progress receives (bytes so
        /// far, known total), and cancellation drops the cached clients before it is rethrown.
        /// </summary>
        public Task DownloadPathAsync(string remotePath, string localPath, bool isDirectory,
            CancellationToken cancellationToken = default, Action<long, long>? progress = null)
            => Task.Run(() =>
            {
                try
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var resolved = ResolveRemotePath(remotePath);
                    var counter = new DownloadCounter();
                    if (isDirectory)
                    {
                        Directory.CreateDirectory(localPath);
                        DownloadViaTransport(_transport, resolved, localPath, cancellationToken, counter, progress);
                    }
                    else
                    {
                        var localFile = new FileInfo(localPath);
                        localFile.Directory?.Create();
                        DownloadViaTransport(_transport, resolved, localPath, cancellationToken, counter, progress);
                    }
                }
                catch (OperationCanceledException)
                {
                    ResetTransports();
                    throw;
                }
            }, cancellationToken);
        /// <summary>
        /// Shared by the whole recursive walk. Total grows as each file is reached, so during a
        /// folder download the reported total rises as files are discovered.
        /// </summary>
        private sealed class DownloadCounter
        {
            public long Total;
            public long Sent;
        }
        /// <summary>
        /// A path that is missing or is not a folder is downloaded as a file. A folder is created
        /// locally and each child is fetched in listing order.
        /// </summary>
        private static void DownloadViaTransport(IRemoteTransport transport, string remotePath, string localPath,
            CancellationToken ct, DownloadCounter counter, Action<long, long>? progress)
        {
            ct.ThrowIfCancellationRequested();
            var info = transport.GetInfoAsync(remotePath, ct).GetAwaiter().GetResult();
            // When the info lookup returns null, the file size counts as 0 but the download is
            // still attempted.
            if (info == null || !info.IsDirectory)
            {
                counter.Total += info?.Size ?? 0;
                // The transport reports the bytes done so far in this file, so only the growth
                // since its last report is added.
                long fileDone = 0;
                transport.DownloadFileAsync(remotePath, localPath, ct, (sent, _) =>
                {
                    counter.Sent += sent - fileDone;
                    fileDone = sent;
                    progress?.Invoke(counter.Sent, counter.Total);
                }).GetAwaiter().GetResult();
                return;
            }
            Directory.CreateDirectory(localPath);
            foreach (var child in transport.ListDirectoryAsync(remotePath, ct).GetAwaiter().GetResult())
            {
                ct.ThrowIfCancellationRequested();
                DownloadViaTransport(transport, child.FullPath, Path.Combine(localPath, child.Name),
                    ct, counter, progress);
            }
        }
        /// <summary>
        /// Returns 'F' for a file, 'D' for a folder, and 'N' for neither, for an error, or after 2
        /// seconds. The path is used exactly as given, without ResolveRemotePath, so a relative
        /// path is checked against the exec channel's own working folder.
        /// </summary>
        public Task<char> RemotePathKindAsync(string remotePath) =>
            Task.Run(() =>
            {
                try
                {
                    ObjectDisposedException.ThrowIf(_disposed, this);
                    var quoted = remotePath.Replace("'", "'\\''");
                    // The file test comes first, and test follows links, so a link to a file gives
                    // 'F' and a link to a folder gives 'D'.
                    using var cmd = _client.CreateCommand(
                        $"[ -f '{quoted}' ] && echo F || {{ [ -d '{quoted}' ] && echo D || echo N; }}");
                    cmd.CommandTimeout = TimeSpan.FromSeconds(2);
                    var kind = cmd.Execute()?.Trim();
                    return kind is { Length: 1 } && (kind[0] == 'D' || kind[0] == 'F') ? kind[0] : 'N';
                }
                catch
                {
                    return 'N';
                }
            });

        /// <summary>
        /// Drops the cached SCP and SFTP clients so that the next GetScp or GetSftp opens a fresh
        /// login. The transport's own SFTP client and the shell are not touched.
        /// </summary>
        private void ResetTransports()
        {
            lock (_scpLock)
            {
                _scp?.Dispose();
                _scp = null;
            }
            lock (_sftpLock)
            {
                _sftp?.Dispose();
                _sftp = null;
            }
        }
        /// <summary>
        /// Reads the whole public key file and runs the install command built by SshKeyInstaller.
        /// It returns "" on success, or a message with stderr (or stdout when stderr is empty) on a
        /// nonzero exit. The token is checked only after the command has finished.
        /// </summary>
        public async Task<string> InstallPublicKeyAsync(string pubKeyPath, Action<string>? log = null,
            CancellationToken ct = default)
        {
            return await Task.Run(async () =>
            {
                ObjectDisposedException.ThrowIf(_disposed, this);
                var pubLine = File.ReadAllText(pubKeyPath).Trim();
                log?.Invoke("Добавление ключа в authorized_keys…");
                using var cmd = _client.CreateCommand(SshKeyInstaller.BuildInstallCommand(pubLine));
                cmd.CommandTimeout = TimeSpan.FromSeconds(30);
                var output = cmd.Execute();
                ct.ThrowIfCancellationRequested();
                if (cmd.ExitStatus != 0)
                {
                    var detail = string.IsNullOrWhiteSpace(cmd.Error) ? output : cmd.Error;
                    return "Не удалось добавить ключ: " + (detail ?? "").Trim();
                }
                return "";
            }, ct).ConfigureAwait(false);
        }
        /// <summary>
        /// Adds up file sizes under rootPath in the same way WriteLocalTreeToTarAsync walks it:
        /// hidden entries included, unreadable folders skipped, and files that are reparse points
        /// left out. The result can therefore serve as the expected byte total for uploads.
        /// </summary>
        public static long SumLocalTreeBytes(string rootPath, CancellationToken ct)
        {
            var options = new EnumerationOptions
            {
                RecurseSubdirectories = false,
                IgnoreInaccessible = true,
                AttributesToSkip = FileAttributes.None,
            };
            long total = 0;
            var pending = new Stack<DirectoryInfo>();
            pending.Push(new DirectoryInfo(rootPath));
            while (pending.Count > 0)
            {
                ct.ThrowIfCancellationRequested();
                foreach (var info in pending.Pop().EnumerateFileSystemInfos("*", options))
                {
                    switch (info)
                    {
                        case DirectoryInfo subDir:
                            pending.Push(subDir);
                            continue;
                        case FileInfo file when !file.Attributes.HasFlag(FileAttributes.ReparsePoint):
                            total += file.Length;
                            break;
                    }
                }
            }
            return total;
        }
        /// <summary>
        /// Runs once; later calls return at once.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
                return;
            // Set first, so the Closed handlers and the background sudo and cwd tasks see the
            // session as gone while teardown runs.
            _disposed = true;
            try
            {
                Closing?.Invoke();
            }
            catch
            {
            }
            // Unsubscribing before disposing the shell keeps the teardown itself from raising
            // ErrorOccurred or Closed.
            _shell.DataReceived -= OnDataReceived;
            _shell.ErrorOccurred -= OnErrorOccurred;
            _shell.Closed -= OnClosed;
            _client.ErrorOccurred -= OnClientError;
            _shell.Dispose();
            lock (_scpLock)
            {
                _scp?.Dispose();
                _scp = null;
            }
            lock (_sftpLock)
            {
                _sftp?.Dispose();
                _sftp = null;
            }
            lock (_transportSftpLock)
            {
                _transportSftp?.Dispose();
                _transportSftp = null;
            }
            // The SSH client goes last, because the shell stream was created from it.
            _client.Dispose();
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// The same single-quote escaping as the local Quote helpers, for use elsewhere in the
        /// assembly.
        /// </summary>
        internal static string QuoteShellArg(string p) => "'" + p.Replace("'", "'\\''") + "'";

        /// <summary>
        /// Called with a relative path and a message. Returning false stops the current transfer
        /// loop, and true moves on to the next item.
        /// </summary>
        public delegate Task<bool> TransferFailureHandler(string relativePath, string errorMessage);

        /// <summary>
        /// Read-only wrapper that checks the token before each synchronous read, so an SCP upload
        /// stops at the next chunk after cancellation.
        /// </summary>
        private sealed class CancellableReadStream : Stream
        {
            private readonly Stream _inner;
            private readonly CancellationToken _ct;
            public CancellableReadStream(Stream inner, CancellationToken ct) { _inner = inner; _ct = ct; }
            public override bool CanRead => true;
            public override bool CanSeek => false;
            public override bool CanWrite => false;
            /// <summary>
            /// Length passes through, since the SCP upload takes the file size from the stream it
            /// is given.
            /// </summary>
            public override long Length => _inner.Length;
            public override long Position { get => _inner.Position; set => throw new NotSupportedException(); }
            public override void Flush() { }
            public override int Read(byte[] buffer, int offset, int count)
            {
                _ct.ThrowIfCancellationRequested();
                return _inner.Read(buffer, offset, count);
            }
            public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
            public override void SetLength(long value) => throw new NotSupportedException();
            public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        }

        /// <summary>
        /// Write-only pass-through that calls the callback with the running total after each
        /// non-empty write. It counts every byte written, so for tar this includes headers and
        /// padding.
        /// </summary>
        private sealed class CountingWriteStream : Stream
        {
            private readonly Stream _inner;
            private readonly Action<long> _onWritten;
            private long _written;

            public CountingWriteStream(Stream inner, Action<long> onWritten)
            {
                _inner = inner;
                _onWritten = onWritten;
            }

            public override bool CanRead => false;
            public override bool CanSeek => false;
            public override bool CanWrite => true;
            public override long Length => throw new NotSupportedException();
            public override long Position { get => _written; set => throw new NotSupportedException(); }

            public override void Flush() => _inner.Flush();

            public override void Write(byte[] buffer, int offset, int count)
            {
                _inner.Write(buffer, offset, count);
                if (count > 0)
                {
                    _written += count;
                    _onWritten(_written);
                }
            }

            public override async Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken ct)
            {
                await _inner.WriteAsync(buffer, offset, count, ct).ConfigureAwait(false);
                if (count > 0)
                {
                    _written += count;
                    _onWritten(_written);
                }
            }

            public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
            public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
            public override void SetLength(long value) => throw new NotSupportedException();
        }

        /// <summary>
        /// Read-only pass-through that reports the running total of bytes read after each non-empty
        /// read. Length is not supported, so consumers cannot get a total from it.
        /// </summary>
        private sealed class CountingReadStream : Stream
        {
            private readonly Stream _inner;
            private readonly Action<long>? _onRead;
            private long _read;

            public CountingReadStream(Stream inner, Action<long>? onRead)
            {
                _inner = inner;
                _onRead = onRead;
            }

            public override bool CanRead => true;
            public override bool CanSeek => false;
            public override bool CanWrite => false;
            public override long Length => throw new NotSupportedException();
            public override long Position { get => _read; set => throw new NotSupportedException(); }

            public override void Flush() { }

            public override int Read(byte[] buffer, int offset, int count)
            {
                int n = _inner.Read(buffer, offset, count);
                if (n > 0)
                {
                    _read += n;
                    _onRead?.Invoke(_read);
                }
                return n;
            }

            public override async Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken ct)
            {
                int n = await _inner.ReadAsync(buffer, offset, count, ct).ConfigureAwait(false);
                if (n > 0)
                {
                    _read += n;
                    _onRead?.Invoke(_read);
                }
                return n;
            }

            public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
            public override void SetLength(long value) => throw new NotSupportedException();
            public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        }
    }
}
