/*
 * Holds the part of the main launcher window that handles updating the launcher itself, logging
 * in, remembering accounts and starting the game. A login reads the name and password, checks the
 * launcher with the site, calls the login API, then stores the token in fields and in files that
 * the Play path reads later. Play confirms the session with the site, installs vanilla and then
 * the Fabric profile, prepares client files and configs, starts the game with the session in
 * environment variables, and then shuts the launcher down. The self-update path downloads and
 * verifies a package, then hands the exe swap to a batch script that runs after this process
 * exits.
 */
using CmlLib.Core;
using CmlLib.Core.Auth;
using CmlLib.Core.Installers;
using CmlLib.Core.ProcessBuilder;
using CmlLib.Core.Version;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace QuaneTro;

public partial class MainWindow : Window
{
    /// <summary>
    /// Returns false on every path. On success the window has already asked the application to shut
    /// down, so a caller never sees true. Every failure goes through BlockUpdate, and the finally
    /// block clears the busy state even after the shutdown request.
    /// </summary>
    private async Task<bool> TryAutoUpdateAsync(LauncherCheckResponse result)
    {
        try
        {
            var update = result.LauncherUpdate;

            // A package without a URL, a positive size and a SHA-256 cannot be verified, so the
            // update is refused before anything is downloaded.
            if (update == null || string.IsNullOrWhiteSpace(update.Url))
            {
                BlockUpdate("Сайт не вернул launcher_update.url");
                return false;
            }

            if (update.Size <= 0 || string.IsNullOrWhiteSpace(update.Sha256))
            {
                BlockUpdate("Файл обновления лаунчера не найден на сайте или SHA256 пустой. Проверь /var/www/html/launcher/QuaneTro.zip");
                return false;
            }

            SetBusy(true);
            SetDiscordActivity("В лаунчере", "Обновляет лаунчер");

            LogLauncherEvent(
                "launcher_update_start",
                "⬆️ Начато обновление лаунчера",
                15844367,
                new Dictionary<string, string?>
                {
                    ["Текущая версия"] = LauncherVersion,
                    ["Новая версия"] = result.LatestLauncherVersion,
                    ["URL"] = update.Url,
                    ["Размер"] = update.Size.ToString(),
                    ["SHA256"] = update.Sha256
                });

            StatusText.Text = "Обновление...";

            ProgressText.Text =
                "• Найдена новая версия лаунчера\n" +
                "• Текущая: " + LauncherVersion + "\n" +
                "• Новая: " + result.LatestLauncherVersion + "\n" +
                "• Скачиваем обновление";

            var updateRoot = Path.Combine(_launcherData, "self-update");
            var extractDir = Path.Combine(updateRoot, "extract");

            Directory.CreateDirectory(updateRoot);

            // The extract folder is deleted and recreated so that exe files left from an earlier
            // update cannot be chosen as the candidate below.
            if (Directory.Exists(extractDir))
            {
                Directory.Delete(extractDir, true);
            }

            Directory.CreateDirectory(extractDir);

            var fileName = "QuaneTro.update";

            // Takes the file name from the URL path, so a package URL ending in .zip goes through
            // the ZIP branch. A URL that fails to parse keeps the default name, and one ending in
            // a slash gives an empty name that is replaced below.
            try
            {
                fileName = Path.GetFileName(new Uri(update.Url).LocalPath);
            }
            catch
            {
            }

            if (string.IsNullOrWhiteSpace(fileName))
            {
                fileName = "QuaneTro.update";
            }

            var packagePath = Path.Combine(updateRoot, fileName);
            var tempPath = packagePath + ".download";
            var newExePath = Path.Combine(updateRoot, "QuaneTro.new.exe");

            // Clears the temp file, the package and the previous new exe first, so a failed
            // earlier run cannot leave a file that passes the checks below.
            TryDeleteFile(tempPath);
            TryDeleteFile(packagePath);
            TryDeleteFile(newExePath);

            // Downloads into a .download file, which replaces the final package path only after
            // the size and hash check passes.
            await DownloadFileAsync(update.Url, tempPath, fileName, 0, 0);

            if (!await IsLocalFileValidAsync(tempPath, update.Size, 0, update.Sha256))
            {
                BlockUpdate("Обновление скачано, но размер/SHA256 не совпали.");

                LogLauncherEvent(
                    "launcher_update_hash_failed",
                    "🚫 Обновление лаунчера повреждено",
                    15158332,
                    null);

                return false;
            }

            // The move overwrites any existing package. It runs only after verification, so
            // packagePath never holds unverified bytes.
            File.Move(tempPath, packagePath, true);
            SetFileTime(packagePath, update.ModifiedAt);

            // Prefers Environment.ProcessPath and falls back to the main module's file name. The
            // batch script needs this path to copy the new exe over the running one.
            var currentExe = Environment.ProcessPath ?? Process.GetCurrentProcess().MainModule?.FileName ?? "";

            if (string.IsNullOrWhiteSpace(currentExe))
            {
                BlockUpdate("Не удалось определить путь текущего лаунчера.");
                return false;
            }

            if (packagePath.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            {
                ZipFile.ExtractToDirectory(packagePath, extractDir, true);

                var currentExeName = Path.GetFileName(currentExe);

                // Chooses which exe to install from the ZIP. An exe with the running launcher's
                // file name wins, then one with the fixed default name, then the shortest full
                // path. For example, app/Launcher.exe beats a root-level default-named exe when
                // the running file is Launcher.exe, because true sorts before false under
                // OrderByDescending.
                var candidate = Directory.GetFiles(extractDir, "*.exe", SearchOption.AllDirectories)
                    .OrderByDescending(x => string.Equals(Path.GetFileName(x), currentExeName, StringComparison.OrdinalIgnoreCase))
                    .ThenByDescending(x => string.Equals(Path.GetFileName(x), "QuaneTro.exe", StringComparison.OrdinalIgnoreCase))
                    .ThenBy(x => x.Length)
                    .FirstOrDefault();

                if (string.IsNullOrWhiteSpace(candidate) || !File.Exists(candidate))
                {
                    BlockUpdate("В ZIP обновления нет .exe файла лаунчера.");
                    return false;
                }

                File.Copy(candidate, newExePath, true);
            }
            else
            {
                // Any non-ZIP package is treated as the exe itself and copied as is.
                File.Copy(packagePath, newExePath, true);
            }

            // A missing or zero-length new exe stops the update here, before the old exe is
            // overwritten.
            if (!File.Exists(newExePath) || new FileInfo(newExePath).Length <= 0)
            {
                BlockUpdate("Новый EXE не подготовлен.");
                return false;
            }

            var pid = Environment.ProcessId;
            var batPath = Path.Combine(updateRoot, "update.bat");

            // The script polls tasklist once a second until this process's PID is gone, then
            // copies the new exe over the old path and starts it. Copying earlier would fail
            // because Windows locks a running exe.
            var bat = string.Join(Environment.NewLine, new[]
            {
                "@echo off",
                "chcp 65001 > nul",
                $"set \"PID={pid}\"",
                "set \"NEWEXE=" + newExePath + "\"",
                "set \"OLDEXE=" + currentExe + "\"",
                "",
                ":wait",
                "tasklist /FI \"PID eq %PID%\" | find \"%PID%\" > nul",
                "if not errorlevel 1 (",
                "    timeout /t 1 /nobreak > nul",
                "    goto wait",
                ")",
                "",
                "copy /Y \"%NEWEXE%\" \"%OLDEXE%\" > nul",
                "timeout /t 1 /nobreak > nul",
                "start \"\" \"%OLDEXE%\"",
                "exit",
                ""
            });

            // Encoding.Default is UTF-8 on .NET Core. The script switches its code page to 65001
            // so that paths with non-ASCII characters are read back correctly.
            await File.WriteAllTextAsync(batPath, bat, Encoding.Default);

            StatusText.Text = "Перезапуск...";
            ProgressText.Text =
                "• Новый лаунчер скачан\n" +
                "• Старый лаунчер сейчас закроется\n" +
                "• Новая версия откроется автоматически";

            LogLauncherEvent(
                "launcher_update_restart",
                "🔄 Лаунчер перезапускается после обновления",
                3447003,
                null);

            // UseShellExecute lets the .bat run through the shell with a hidden window. The
            // launcher must exit next, or the script's wait loop never ends.
            Process.Start(new ProcessStartInfo
            {
                FileName = batPath,
                UseShellExecute = true,
                WindowStyle = ProcessWindowStyle.Hidden
            });

            Application.Current.Shutdown();
            return false;
        }
        catch (Exception ex)
        {
            // Any exception from download, extraction or file access becomes an update block
            // showing the exception message.
            BlockUpdate(ex.Message);
            return false;
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Best-effort delete: a missing file is skipped, and a locked or protected file is silently
    /// left in place.
    /// </summary>
    private static void TryDeleteFile(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Marks the launcher as not allowed and refreshes the auth view and buttons, so play is
    /// blocked until a later check allows it again. It also shows the reason and logs an
    /// update-failed event.
    /// </summary>
    private void BlockUpdate(string reason)
    {
        _launcherAllowed = false;
        UpdateAuthView();
        UpdateButtons();

        StatusText.Text = "Ошибка обновления.";

        ProgressText.Text =
            "• Найдена новая версия лаунчера\n" +
            "• Но обновление не выполнено\n" +
            "• Причина:\n" + reason;

        SetDiscordActivity("В лаунчере", "Ошибка обновления");

        LogLauncherEvent(
            "launcher_update_failed",
            "🚫 Обновление лаунчера не выполнено",
            15158332,
            new Dictionary<string, string?>
            {
                ["Причина"] = reason
            });
    }

    /// <summary>
    /// Same blocking as BlockUpdate, but it also resets the time of the last successful launcher
    /// check to DateTime.MinValue, so no earlier success remains recorded.
    /// </summary>
    private void BlockLauncher(string reason)
    {
        _launcherAllowed = false;
        _lastLauncherCheckSuccessUtc = DateTime.MinValue;
        UpdateAuthView();
        UpdateButtons();

        StatusText.Text = "Нет связи с сайтом.";

        ProgressText.Text =
            "• Запуск запрещён\n" +
            "• Сайт MelmeNia недоступен\n" +
            "• Проверь интернет или сервер";

        SetDiscordActivity("В лаунчере", "Нет связи с сайтом");

        LogLauncherEvent(
            "launcher_blocked",
            "🚫 Лаунчер заблокирован",
            15158332,
            new Dictionary<string, string?>
            {
                ["Причина"] = reason
            });
    }

    /// <summary>
    /// Returns true when the current version is below the minimum. A blank minimum means no
    /// requirement. A version that cannot be parsed on either side counts as too low, which means
    /// it forces an update.
    /// </summary>
    private static bool IsVersionLower(string current, string minimum)
    {
        if (string.IsNullOrWhiteSpace(minimum))
        {
            return false;
        }

        if (!Version.TryParse(current, out var currentVer))
        {
            return true;
        }

        if (!Version.TryParse(minimum, out var minVer))
        {
            return true;
        }

        // System.Version compares numerically part by part: 1.2 < 1.10 is true, while a plain
        // string compare would say otherwise. A single number such as "2" fails TryParse and so
        // counts as lower.
        return currentVer < minVer;
    }

    private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        try
        {
            // DragMove throws unless the left button is down. The check and the empty catch keep a
            // stray event from crashing the window.
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }
        catch
        {
        }
    }

    private void MinimizeButton_Click(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void RegisterButton_Click(object sender, RoutedEventArgs e)
    {
        LogLauncherEvent("register_open", "📝 Открыта регистрация", 3447003, null);

        Process.Start(new ProcessStartInfo
        {
            FileName = RegisterUrl,
            UseShellExecute = true
        });
    }

    private void TelegramBotButton_Click(object sender, RoutedEventArgs e)
    {
        OpenExternalUrl("https://t.me/SampleSupportBot");
    }

    private void ForumDiscordButton_Click(object sender, RoutedEventArgs e)
    {
        OpenExternalUrl("https://portal.example/forum/");
    }

    /// <summary>
    /// Opens a URL in the default browser through the shell. A blank URL does nothing.
    /// </summary>
    private static void OpenExternalUrl(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return;
        }

        Process.Start(new ProcessStartInfo
        {
            FileName = url,
            UseShellExecute = true
        });
    }

    private async void LoginButton_Click(object sender, RoutedEventArgs e)
    {
        await TryLoginFromFieldsAsync();
    }

    /// <summary>
    /// Returns early while busy, so a double click cannot start two logins. The name is trimmed but
    /// the password is used exactly as typed.
    /// </summary>
    private async Task TryLoginFromFieldsAsync()
    {
        if (_busy)
        {
            return;
        }

        var username = UsernameBox.Text.Trim();
        var password = PasswordBox.Password;

        if (string.IsNullOrWhiteSpace(username))
        {
            StatusText.Text = "Введите ник.";
            UsernameBox.Focus();
            return;
        }

        // An empty password box falls back to the password stored for this name, matched
        // case-insensitively. The user only has to type it when none is stored or it cannot be
        // decrypted.
        if (string.IsNullOrWhiteSpace(password))
        {
            var savedPassword = TryGetSavedPassword(username);

            if (string.IsNullOrWhiteSpace(savedPassword))
            {
                StatusText.Text = "Введите пароль.";
                PasswordBox.Focus();
                return;
            }

            password = savedPassword;
        }

        // The launcher check with the site must pass before credentials are sent;
        // CheckLauncherAsync reports its own failures.
        if (!await CheckLauncherAsync(false))
        {
            return;
        }

        await LoginAsync(username, password);
    }

    /// <summary>
    /// Clears the in-memory session and deletes only the current-account file. The saved-accounts
    /// list keeps its encrypted password, so entering the same name with an empty password can
    /// still log in later.
    /// </summary>
    private void LogoutButton_Click(object sender, RoutedEventArgs e)
    {
        var oldUser = _gameUsername ?? "-";

        _token = null;
        _gameUsername = null;
        _expiresAt = 0;
        _isOperator = false;

        try
        {
            File.Delete(_accountFile);
        }
        catch
        {
        }

        PasswordBox.Password = "";

        UpdateAuthView();
        UpdateButtons();

        StatusText.Text = "Аккаунт отключён.";

        ProgressText.Text =
            "• Выполните вход\n" +
            "• После входа появится кнопка Играть";

        UsernameBox.Focus();

        LogLauncherEvent(
            "logout",
            "🚪 Аккаунт отключён в лаунчере",
            0x95A5A6,
            new Dictionary<string, string?>
            {
                ["Старый аккаунт"] = oldUser
            });
    }

    /// <summary>
    /// Builds a LoginResult from the site's answer. An HTTP error, an empty body, ok=false or a
    /// missing token each give a specific failure. Any exception, including malformed JSON, becomes
    /// the generic connection failure.
    /// </summary>
    private async System.Threading.Tasks.Task<LoginResult> LoginApiAsync(string username, string password)
    {
        try
        {
            var request = new LoginRequest
            {
                Username = username,
                Password = password
            };

            // The JSON is serialized once. The content factory below creates a new StringContent
            // for every attempt, so a retry never reuses content that was already sent.
            var json = System.Text.Json.JsonSerializer.Serialize(request, JsonOptions);

            using var response = await SendWithResilienceAsync(
                ApiHttp,
                ApiHttpIpv4,
                HttpMethod.Post,
                LoginUrl,
                () => new StringContent(json, System.Text.Encoding.UTF8, "application/json"),
                HttpCompletionOption.ResponseContentRead,
                1);

            // The body is read before the status check, but for a non-success status only the
            // numeric code is shown.
            var raw = await response.Content.ReadAsStringAsync();

            if (!response.IsSuccessStatusCode)
            {
                return LoginResult.Fail("Ошибка сайта: HTTP " + ((int)response.StatusCode).ToString());
            }

            var data = System.Text.Json.JsonSerializer.Deserialize<LoginResponse>(raw, JsonOptions);

            if (data == null)
            {
                return LoginResult.Fail("Пустой ответ от сайта.");
            }

            if (!data.Ok)
            {
                return LoginResult.Fail(string.IsNullOrWhiteSpace(data.Message)
                    ? "Неверный игровой ник или пароль."
                    : data.Message);
            }

            if (string.IsNullOrWhiteSpace(data.Token))
            {
                return LoginResult.Fail("Сайт не вернул token.");
            }

            // Uses the canonical game name from the site when it provides one, and otherwise the
            // name the user typed. A missing gender becomes an empty string.
            return LoginResult.CreateSuccess(
                string.IsNullOrWhiteSpace(data.GameUsername) ? username : data.GameUsername,
                data.Token,
                data.GameGender ?? "",
                data.ExpiresAt);
        }
        catch
        {
            return LoginResult.Fail("Не удалось подключиться к сайту MelmeNia.");
        }
    }

    /// <summary>
    /// Confirms the stored token with the site just before launch. Network, HTTP or parse errors
    /// return false but keep the session, so the player can retry. Only an explicit ok=false from
    /// the site logs the player out.
    /// </summary>
    private async Task<bool> CheckTokenAsync()
    {
        CheckTokenResponse data;

        try
        {
            var json = JsonSerializer.Serialize(new CheckTokenRequest { Token = _token ?? "", Username = _gameUsername ?? "" }, JsonOptions);

            using var response = await SendWithResilienceAsync(
                ApiHttp,
                ApiHttpIpv4,
                HttpMethod.Post,
                CheckTokenUrl,
                () => new StringContent(json, Encoding.UTF8, "application/json"));

            var raw = await response.Content.ReadAsStringAsync();

            if (!response.IsSuccessStatusCode)
            {
                // A non-success status is turned into an exception so it reaches the same catch
                // block and message as a network failure.
                throw new HttpRequestException("HTTP " + (int)response.StatusCode);
            }

            data = JsonSerializer.Deserialize<CheckTokenResponse>(raw, JsonOptions)
                ?? throw new InvalidDataException("Пустой ответ от сайта.");
        }
        catch (Exception ex)
        {
            StatusText.Text = "Нет связи с сайтом.";

            ProgressText.Text =
                "• Не удалось проверить сессию\n" +
                "• Причина: " + ex.Message + "\n" +
                "• Повторите запуск позже";

            AppendLocalLog("CHECK TOKEN ERROR: " + ex.Message);
            return false;
        }

        // The site rejected the session: the fields are cleared and the current-account file is
        // deleted, the same as a manual logout, with the site's message or a default text shown.
        if (!data.Ok)
        {
            var oldUser = _gameUsername ?? "-";

            _token = null;
            _gameUsername = null;
            _expiresAt = 0;
            _isOperator = false;
            TryDeleteFile(_accountFile);

            UpdateAuthView();
            UpdateButtons();

            StatusText.Text = "Сессия завершена.";

            ProgressText.Text =
                "• " + (string.IsNullOrWhiteSpace(data.Message) ? "Сессия истекла. Войдите снова." : data.Message) + "\n" +
                "• Выполните вход заново";

            LogLauncherEvent(
                "token_rejected",
                "🚫 Сессия лаунчера отклонена",
                0xE74C3C,
                new Dictionary<string, string?>
                {
                    ["Аккаунт"] = oldUser,
                    ["Причина"] = data.Message
                });

            return false;
        }

        // The operator flag always follows the latest site answer. The name and expiry change only
        // when the site sends a non-blank name or a positive timestamp, so an answer without them
        // keeps the login values.
        _isOperator = data.IsOperator;

        if (!string.IsNullOrWhiteSpace(data.GameUsername))
        {
            _gameUsername = data.GameUsername;
        }

        if (data.ExpiresAt > 0)
        {
            _expiresAt = data.ExpiresAt;
        }

        return true;
    }

    /// <summary>
    /// Writes the current account to its own file and adds it to the saved-accounts list. Errors
    /// are only logged, so a failed save never undoes a successful login.
    /// </summary>
    private void SaveAccount(string password)
    {
        try
        {
            // The password is encrypted with DPAPI for the current Windows user, so another user
            // account cannot decrypt the stored Base64 value.
            var account = new SavedAccount
            {
                GameUsername = _gameUsername ?? "",
                Token = _token ?? "",
                ProtectedPassword = Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(password), null, DataProtectionScope.CurrentUser)),
                ExpiresAt = _expiresAt,
                SavedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds()
            };

            File.WriteAllText(_accountFile, JsonSerializer.Serialize(account, JsonOptions), new UTF8Encoding(false));

            // Removing the entries with the same name (case-insensitive) before adding keeps at
            // most one entry per name from this path, with the newest at the end.
            var accounts = ReadSavedAccounts();
            accounts.RemoveAll(x => string.Equals(x.GameUsername, account.GameUsername, StringComparison.OrdinalIgnoreCase));
            accounts.Add(account);
            File.WriteAllText(_savedAccountsFile, JsonSerializer.Serialize(accounts, JsonOptions), new UTF8Encoding(false));
        }
        catch (Exception ex)
        {
            AppendLocalLog("ACCOUNT SAVE ERROR: " + ex.Message);
        }
    }

    /// <summary>
    /// A missing, unreadable or corrupt list file, or one containing JSON null, gives an empty list
    /// instead of an exception.
    /// </summary>
    private List<SavedAccount> ReadSavedAccounts()
    {
        try
        {
            if (File.Exists(_savedAccountsFile))
            {
                return JsonSerializer.Deserialize<List<SavedAccount>>(File.ReadAllText(_savedAccountsFile, Encoding.UTF8), JsonOptions)
                    ?? new List<SavedAccount>();
            }
        }
        catch (Exception ex)
        {
            AppendLocalLog("SAVED ACCOUNTS LOAD ERROR: " + ex.Message);
        }

        return new List<SavedAccount>();
    }

    /// <summary>
    /// Always fills the name box from the last account. The session is restored only when a token
    /// exists and ExpiresAt, in Unix seconds, is still in the future. The token is not checked with
    /// the site until CheckTokenAsync runs at launch.
    /// </summary>
    private void LoadSavedAccount()
    {
        try
        {
            if (!File.Exists(_accountFile))
            {
                return;
            }

            var account = JsonSerializer.Deserialize<SavedAccount>(File.ReadAllText(_accountFile, Encoding.UTF8), JsonOptions);

            if (account == null || string.IsNullOrWhiteSpace(account.GameUsername))
            {
                return;
            }

            UsernameBox.Text = account.GameUsername;

            if (string.IsNullOrWhiteSpace(account.Token) || account.ExpiresAt <= DateTimeOffset.UtcNow.ToUnixTimeSeconds())
            {
                AppendLocalLog("SAVED ACCOUNT EXPIRED: " + account.GameUsername);
                return;
            }

            _gameUsername = account.GameUsername;
            _token = account.Token;
            _expiresAt = account.ExpiresAt;
        }
        catch (Exception ex)
        {
            AppendLocalLog("SAVED ACCOUNT LOAD ERROR: " + ex.Message);
        }
    }

    private string? TryGetSavedPassword(string username)
    {
        try
        {
            var account = ReadSavedAccounts()
                .FirstOrDefault(x => string.Equals(x.GameUsername, username, StringComparison.OrdinalIgnoreCase));

            if (account == null || string.IsNullOrWhiteSpace(account.ProtectedPassword))
            {
                return null;
            }

            // Unprotect throws for data encrypted under another Windows user or for corrupted
            // Base64. The catch logs it and returns null, which makes the caller ask for the
            // password.
            var password = ProtectedData.Unprotect(Convert.FromBase64String(account.ProtectedPassword), null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(password);
        }
        catch (Exception ex)
        {
            AppendLocalLog("SAVED PASSWORD READ ERROR: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// SetBusy(true) sits inside the try, so the finally block always clears busy, including on
    /// early rejection.
    /// </summary>
    private async Task LoginAsync(string username, string password)
    {
        try
        {
            SetBusy(true);
            SetDiscordActivity("В лаунчере", "Авторизуется");

            LogLauncherEvent(
                "auth_attempt",
                "🔐 Попытка входа в лаунчер",
                0xF1C40F,
                new Dictionary<string, string?>
                {
                    ["Введённый ник"] = username
                },
                username);

            StatusText.Text = "Авторизация...";

            ProgressText.Text =
                "• Отправляем данные на сайт\n" +
                "• Проверяем игровой аккаунт\n" +
                "• Ожидаем ответ";

            var login = await LoginApiAsync(username, password);

            if (!login.Success)
            {
                StatusText.Text = "Вход отклонён.";

                ProgressText.Text =
                    "• Не авторизован\n" +
                    "• Сайт отклонил вход\n" +
                    "• Причина: " + login.Message;

                SetDiscordActivity("В лаунчере", "Вход отклонён");

                LogLauncherEvent(
                    "auth_failed",
                    "🚫 Вход в лаунчер отклонён",
                    0xE74C3C,
                    new Dictionary<string, string?>
                    {
                        ["Введённый ник"] = username,
                        ["Причина"] = login.Message
                    },
                    username);

                return;
            }

            _token = login.Token;
            _gameUsername = login.Username;
            _expiresAt = login.ExpiresAt;

            // Saving needs the plain password, so it runs before the password box is cleared.
            SaveAccount(password);

            UsernameBox.Text = _gameUsername;
            PasswordBox.Password = "";

            UpdateAuthView();
            UpdateButtons();

            StatusText.Text = "Вход выполнен.";

            ProgressText.Text =
                "• Авторизован\n" +
                "• Игрок: " + _gameUsername + "\n" +
                "• Можно запускать игру";

            LogLauncherEvent(
                "auth_success",
                "✅ Вход в лаунчер выполнен",
                0x2ECC71,
                new Dictionary<string, string?>
                {
                    ["Введённый ник"] = username,
                    ["Игровой аккаунт"] = _gameUsername,
                    ["Token expires_at"] = _expiresAt.ToString()
                },
                username);
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async void PlayButton_Click(object sender, RoutedEventArgs e)
    {
        // A local check only: without a token or name the player is told to log in and nothing is
        // sent to the site.
        if (string.IsNullOrWhiteSpace(_token) || string.IsNullOrWhiteSpace(_gameUsername))
        {
            StatusText.Text = "Не авторизован.";

            ProgressText.Text =
                "• Сначала выполните вход\n" +
                "• Затем нажмите Играть";

            UpdateAuthView();
            return;
        }

        LogLauncherEvent(
            "play_pressed",
            "▶️ Нажата кнопка Играть",
            0x3498DB,
            null);

        // The launcher check runs before any install work, so a blocked launcher never starts
        // downloads.
        if (!await CheckLauncherAsync(false))
        {
            return;
        }

        await LaunchGameAsync();
    }

    /// <summary>
    /// Runs the whole launch in order: OS check, token check, vanilla install, Fabric profile and
    /// install, client files and configs, CEF, then process start and shutdown. Any exception is
    /// shown and logged, and the finally block clears busy.
    /// </summary>
    private async Task LaunchGameAsync()
    {
        try
        {
            SetBusy(true);

            var windows = DetectedWindows.Value;

            // Windows below major version 10 is rejected by throwing, which the catch below
            // reports like any other launch error.
            if (windows.Major < 10)
            {
                throw new PlatformNotSupportedException(windows.Description + ": необходима Windows 10/11.");
            }

            SetDiscordActivity("В лаунчере", "Проверяет аккаунт");

            StatusText.Text = "Проверка аккаунта...";

            ProgressText.Text =
                "• Проверяем сохранённый token\n" +
                "• Если сессия активна — запускаем Minecraft";

            // A false result has already updated the status text, so this only returns; the
            // finally block still clears busy.
            if (!await CheckTokenAsync())
            {
                return;
            }

            LogLauncherEvent(
                "game_prepare_start",
                "🧩 Подготовка Minecraft",
                0x3498DB,
                null);

            StatusText.Text = "Подготовка игры...";

            ProgressText.Text =
                "• Папка: AppData\\Roaming\\MelmeNia\n" +
                "• Minecraft: 1.21.5\n" +
                "• Fabric Loader: 0.18.5";

            SetDiscordActivity("В лаунчере", "Готовит Minecraft");

            var mcPath = new MinecraftPath(_minecraftDir);
            var launcher = new MinecraftLauncher(mcPath);

            launcher.FileProgressChanged += (_, args) =>
            {
                // The installer may raise progress events off the UI thread, so each update is
                // marshalled with Dispatcher.Invoke before WPF controls are touched.
                Dispatcher.Invoke(() =>
                {
                    var file = string.IsNullOrWhiteSpace(args.Name) ? "файлы игры" : args.Name;

                    StatusText.Text = "Скачивание Minecraft...";

                    ProgressText.Text =
                        $"• Файл: {file}\n" +
                        $"• Этап: {args.EventType}\n" +
                        $"• Задачи: {args.ProgressedTasks}/{args.TotalTasks}";

                    SetDiscordActivity(
                        "Скачивает Minecraft",
                        $"{args.ProgressedTasks}/{args.TotalTasks}: {file}");
                });
            };

            launcher.ByteProgressChanged += (_, args) =>
            {
                Dispatcher.Invoke(() =>
                {
                    ProgressText.Text =
                        "• Идёт загрузка Minecraft/Fabric\n" +
                        $"• Загружено: {FormatBytes(args.ProgressedBytes)} / {FormatBytes(args.TotalBytes)}\n" +
                        "• Не закрывайте лаунчер";

                    SetDiscordActivity(
                        "Скачивает Minecraft",
                        FormatBytes(args.ProgressedBytes) + " / " + FormatBytes(args.TotalBytes));
                });
            };

            StatusText.Text = "Установка Minecraft...";
            SetDiscordActivity("В лаунчере", "Проверяет Minecraft");

            // Vanilla is installed first because the Fabric profile is accepted only when it
            // inherits from MinecraftVersion, and its install depends on that version being
            // present.
            await launcher.InstallAsync(MinecraftVersion);

            StatusText.Text = "Установка Fabric...";
            SetDiscordActivity("В лаунчере", "Проверяет Fabric");

            // Returns the Fabric version id from a valid cached or newly downloaded profile, then
            // installs that version's files.
            var fabricVersionId = await InstallFabricProfileAsync();

            await launcher.InstallAsync(fabricVersionId);

            // These file checks are taken before mods are copied and client files are synced, so
            // they describe the player's own configs. Each missing file turns on the matching
            // first-start preset below.
            var hasPlayerOptions = File.Exists(Path.Combine(_minecraftDir, "options.txt"));
            var hasSodiumConfig = File.Exists(Path.Combine(_minecraftDir, "config", "sodium-options.json"));
            var hasIrisConfig = File.Exists(Path.Combine(_minecraftDir, "config", "iris.properties"));
            var hasDhConfig = File.Exists(Path.Combine(_minecraftDir, "config", "DistantHorizons.toml"));

            CopyDevelopmentMods();

            SetDiscordActivity("В лаунчере", "Проверяет файлы");
            await EnsureClientFilesAsync();

            PrepareFirstStartLowPreset(!hasPlayerOptions, !hasSodiumConfig, !hasIrisConfig, !hasDhConfig);
            SyncOptionalResourcePackActivation();
            ForceDisableDistantHorizonsUpdater();
            await PrepareCefAsync();

            StatusText.Text = "Запуск игры...";
            SetDiscordActivity("В лаунчере", "Запускает игру");

            ProgressText.Text =
                "• Minecraft установлен\n" +
                "• Fabric установлен\n" +
                "• Файлы клиента проверены\n" +
                "• Запускаем клиент";

            LogLauncherEvent(
                "game_launch_start",
                "🚀 Запуск Minecraft",
                0x2ECC71,
                new Dictionary<string, string?>
                {
                    ["Сервер"] = ServerIp,
                    ["Fabric profile"] = fabricVersionId
                });

            // Uses an offline session with the logged-in name and a 6144 MB memory cap. The site
            // token travels in environment variables, not in the session.
            var launchOption = new MLaunchOption
            {
                Session = MSession.CreateOfflineSession(_gameUsername),
                MaximumRamMb = 6144
            };

            var process = await launcher.BuildProcessAsync(fabricVersionId, launchOption);

            // Appends a server argument so the client connects to ServerIp on start.
            process.StartInfo.Arguments += " --server " + ServerIp;
            process.StartInfo.Environment["QUANETRO_TOKEN"] = _token ?? "";
            process.StartInfo.Environment["QUANETRO_USERNAME"] = _gameUsername ?? "";
            process.StartInfo.Environment["QUANETRO_VERSION"] = LauncherVersion;
            process.StartInfo.Environment["QUANETRO_SERVER"] = ServerIp;
            process.StartInfo.Environment["QUANETRO_PID"] = Environment.ProcessId.ToString();

            // The process is started without waiting for it, and the launcher shuts down right
            // after, handing over to the game.
            process.Start();

            StatusText.Text = "Minecraft запускается...";

            ProgressText.Text =
                "• Minecraft запущен\n" +
                "• Загружается MelmeNia\n" +
                "• Управление передано игровому клиенту";

            LogLauncherEvent(
                "game_started",
                "✅ Minecraft запущен",
                0x2ECC71,
                new Dictionary<string, string?>
                {
                    ["PID"] = process.Id.ToString(),
                    ["Сервер"] = ServerIp
                });

            // Pending progress updates are stopped and the handoff flag is set before the activity
            // is cleared and the client disconnected, then the app exits.
            StopPendingDiscordProgressActivity();
            _discordHandoffToGame = true;
            await _discord.ClearActivityAsync();
            await _discord.DisconnectAsync();
            Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            StatusText.Text = "Ошибка запуска.";

            ProgressText.Text =
                "• Minecraft не запустился\n" +
                "• Ошибка:\n" + ex.Message;

            SetDiscordActivity("В лаунчере", "Ошибка запуска");

            LogLauncherEvent(
                "game_launch_failed",
                "🚫 Ошибка запуска Minecraft",
                0xE74C3C,
                new Dictionary<string, string?>
                {
                    ["Ошибка"] = ex.Message
                });
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Returns true when any of the four listed Discord process names is running. An error for one
    /// name is ignored and the next name is checked. Every Process object is disposed in the
    /// finally block, even on an early return.
    /// </summary>
    private static bool IsDiscordDesktopRunning()
    {
        foreach (var processName in new[] { "Discord", "DiscordCanary", "DiscordPTB", "DiscordDevelopment" })
        {
            Process[] processes = Array.Empty<Process>();

            try
            {
                processes = Process.GetProcessesByName(processName);

                if (processes.Length > 0)
                {
                    return true;
                }
            }
            catch
            {
            }
            finally
            {
                foreach (var process in processes)
                {
                    process.Dispose();
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Polls every 100 ms until the timeout passes, the game exits or the handoff file appears. For
    /// a 5 s timeout that is about 50 polls. It does not report which of these ended the wait.
    /// </summary>
    private static async Task WaitForDiscordHandoffAsync(Process gameProcess, string handoffFile, TimeSpan timeout)
    {
        var deadline = DateTime.UtcNow + timeout;

        while (DateTime.UtcNow < deadline)
        {
            try
            {
                if (gameProcess.HasExited || File.Exists(handoffFile))
                {
                    break;
                }
            }
            catch
            {
                // HasExited throws when the process cannot be queried. The loop then stops instead
                // of waiting out the timeout.
                break;
            }

            await Task.Delay(100);
        }
    }

    /// <summary>
    /// Forces both updater keys in the Distant Horizons config to false and keeps each line's
    /// indent. A missing config file is only logged, and any error is logged, not thrown.
    /// </summary>
    private void ForceDisableDistantHorizonsUpdater()
    {
        try
        {
            var configPath = Path.Combine(_minecraftDir, "config", "DistantHorizons.toml");

            if (!File.Exists(configPath))
            {
                AppendLocalLog("DISTANT HORIZONS UPDATER: config not found");
                return;
            }

            var originalText = File.ReadAllText(configPath, Encoding.UTF8);
            var changed = false;

            // Matches whole lines of the form key = true|false. It rewrites them with normalized
            // spacing, so "  enableAutoUpdater=true" becomes "  enableAutoUpdater = false", and
            // sets changed only when the old value was not false.
            var updatedText = Regex.Replace(
                originalText,
                "(?m)^(\\s*)enableAutoUpdater\\s*=\\s*(true|false)\\s*$",
                match =>
                {
                    if (!string.Equals(match.Groups[2].Value, "false", StringComparison.OrdinalIgnoreCase))
                    {
                        changed = true;
                    }

                    return match.Groups[1].Value + "enableAutoUpdater = false";
                });

            updatedText = Regex.Replace(
                updatedText,
                "(?m)^(\\s*)enableSilentUpdates\\s*=\\s*(true|false)\\s*$",
                match =>
                {
                    if (!string.Equals(match.Groups[2].Value, "false", StringComparison.OrdinalIgnoreCase))
                    {
                        changed = true;
                    }

                    return match.Groups[1].Value + "enableSilentUpdates = false";
                });

            // With no auto-updater key at all, a whole section with both keys is appended, so the
            // silent-updates check below then finds its key too.
            if (!Regex.IsMatch(updatedText, "(?m)^\\s*enableAutoUpdater\\s*="))
            {
                updatedText += "\n\n[client.advanced.autoUpdater]\nupdateBranch = \"AUTO\"\nenableAutoUpdater = false\nenableSilentUpdates = false\n";
                changed = true;
            }

            // A missing silent-updates key is inserted on a new line right after the auto-updater
            // line, with the same indent. If that line cannot be found, nothing is inserted.
            if (!Regex.IsMatch(updatedText, "(?m)^\\s*enableSilentUpdates\\s*="))
            {
                var autoUpdaterMatch = Regex.Match(updatedText, "(?m)^(\\s*)enableAutoUpdater\\s*=\\s*false\\s*$");

                if (autoUpdaterMatch.Success)
                {
                    var insertPos = autoUpdaterMatch.Index + autoUpdaterMatch.Length;
                    var indent = autoUpdaterMatch.Groups[1].Value;
                    updatedText = updatedText.Insert(insertPos, Environment.NewLine + indent + "enableSilentUpdates = false");
                    changed = true;
                }
            }

            // Writes only when something changed or the text differs, for example after spacing
            // was normalized. It writes without a BOM.
            if (changed || !string.Equals(originalText, updatedText, StringComparison.Ordinal))
            {
                File.WriteAllText(configPath, updatedText, new UTF8Encoding(false));
            }

            AppendLocalLog("DISTANT HORIZONS UPDATER FORCED OFF");
        }
        catch (Exception ex)
        {
            AppendLocalLog("DISTANT HORIZONS UPDATER CONFIG ERROR: " + ex.Message);
        }
    }

    /// <summary>
    /// Uses the cached profile for the fixed loader/game version when it validates. Otherwise it
    /// downloads the profile from Fabric Meta, validates it, writes it to a temp file, validates
    /// the file read back from disk, and then moves it into place.
    /// </summary>
    private async Task<string> InstallFabricProfileAsync()
    {
        const string expectedVersionId = "fabric-loader-0.18.5-1.21.5";
        var versionDir = Path.Combine(_minecraftDir, "versions", expectedVersionId);
        var cachedJsonPath = Path.Combine(versionDir, expectedVersionId + ".json");

        var cachedVersionId = await TryReadValidFabricProfileIdAsync(cachedJsonPath, expectedVersionId);

        if (cachedVersionId != null)
        {
            AppendLocalLog("FABRIC PROFILE: local cache OK: " + cachedVersionId);
            return cachedVersionId;
        }

        string profileJson;

        try
        {
            // A download failure is logged with the full exception and rethrown, so
            // LaunchGameAsync reports it as a launch error.
            profileJson = await FabricHttp.GetStringAsync(FabricProfileUrl);
        }
        catch (Exception ex)
        {
            AppendLocalLog($"FABRIC PROFILE OFFICIAL ERROR: {ex}");
            throw;
        }

        var fabricVersionId = ValidateFabricProfileJson(profileJson, expectedVersionId, "official Fabric Meta");
        // Validation returns the profile id only when it equals expectedVersionId, so this is the
        // same folder as versionDir.
        var officialVersionDir = Path.Combine(_minecraftDir, "versions", fabricVersionId);

        Directory.CreateDirectory(officialVersionDir);
        var versionJsonPath = Path.Combine(officialVersionDir, fabricVersionId + ".json");
        var tempPath = versionJsonPath + ".download";
        TryDeleteFile(tempPath);

        try
        {
            await File.WriteAllTextAsync(tempPath, profileJson, new UTF8Encoding(false));

            // Reading the written file back and validating it again catches a write that did not
            // persist the same JSON, before it replaces the final file.
            var writtenProfileJson = await File.ReadAllTextAsync(tempPath, Encoding.UTF8);
            ValidateFabricProfileJson(writtenProfileJson, expectedVersionId, "official Fabric Meta local write");

            // The temp file is moved over the final name, so a partly written file never sits
            // under the profile's name. On any failure the temp file is deleted and the error
            // rethrown.
            File.Move(tempPath, versionJsonPath, true);
        }
        catch
        {
            TryDeleteFile(tempPath);
            throw;
        }

        AppendLocalLog("FABRIC PROFILE: official Fabric Meta OK: " + fabricVersionId);
        return fabricVersionId;
    }

    /// <summary>
    /// Returns the profile id when the cached file exists and validates, otherwise null. An invalid
    /// cache file is deleted so the next call downloads it again.
    /// </summary>
    private async Task<string?> TryReadValidFabricProfileIdAsync(string path, string expectedVersionId)
    {
        if (!File.Exists(path))
        {
            return null;
        }

        try
        {
            var profileJson = await File.ReadAllTextAsync(path, Encoding.UTF8);

            return ValidateFabricProfileJson(profileJson, expectedVersionId, "local cache");
        }
        catch (Exception ex)
        {
            AppendLocalLog("FABRIC PROFILE CACHE INVALID: " + path + ": " + ex.Message);
            TryDeleteFile(path);
            return null;
        }
    }

    /// <summary>
    /// Returns the profile id only when the JSON has the expected id, inherits from
    /// MinecraftVersion, names a non-blank main class and has a non-empty libraries array.
    /// Malformed JSON or a non-string property throws from the parser. A failed rule throws
    /// InvalidDataException naming the source and the values found.
    /// </summary>
    private static string ValidateFabricProfileJson(string profileJson, string expectedVersionId, string sourceName)
    {
        using var document = JsonDocument.Parse(profileJson);
        var root = document.RootElement;

        var fabricVersionId = root.TryGetProperty("id", out var id) ? id.GetString() : null;
        var inheritsFrom = root.TryGetProperty("inheritsFrom", out var inherits) ? inherits.GetString() : null;
        var mainClass = root.TryGetProperty("mainClass", out var main) ? main.GetString() : null;

        var hasLibraries =
            root.TryGetProperty("libraries", out var libraries) &&
            libraries.ValueKind == JsonValueKind.Array &&
            libraries.GetArrayLength() > 0;

        if (!string.Equals(fabricVersionId, expectedVersionId, StringComparison.Ordinal) ||
            !string.Equals(inheritsFrom, MinecraftVersion, StringComparison.Ordinal) ||
            string.IsNullOrWhiteSpace(mainClass) ||
            !hasLibraries)
        {
            throw new InvalidDataException(
                $"Некорректный Fabric profile от {sourceName}. " +
                $"id={fabricVersionId ?? "null"}, inheritsFrom={inheritsFrom ?? "null"}, " +
                $"mainClass={mainClass ?? "null"}, libraries={hasLibraries}.");
        }

        // The ordinal match with the non-null expected id above guarantees the id is not null
        // here.
        return fabricVersionId!;
    }

    /// <summary>
    /// A mod file name counts as operator-only when it starts with either listed prefix, ignoring
    /// case. A blank name is never operator-only.
    /// </summary>
    private static bool IsOperatorOnlyModFileName(string fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName))
        {
            return false;
        }

        return fileName.StartsWith("Axiom-", StringComparison.OrdinalIgnoreCase)
               || fileName.StartsWith("IAS-", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Decides whether a client-file path belongs to operators only. Paths are compared after
    /// normalization, with forward slashes and ignoring case.
    /// </summary>
    private static bool IsOperatorOnlyRelativePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        var normalized = NormalizeManifestPath(path);

        // Inside mods/ only the file name decides, so the exact-path list below is never checked
        // for mod paths. For example, mods/sub/ plus a listed prefix and x.jar is operator-only.
        if (normalized.StartsWith("mods/", StringComparison.OrdinalIgnoreCase))
        {
            return IsOperatorOnlyModFileName(Path.GetFileName(normalized));
        }

        foreach (var operatorOnlyPath in WEALTH_OPERATOR_ONLY_EXACT_PATHS)
        {
            if (string.Equals(normalized, operatorOnlyPath, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        // Outside mods/, anything under either listed config subfolder is operator-only as well.
        return normalized.StartsWith("config/axiom/", StringComparison.OrdinalIgnoreCase)
               || normalized.StartsWith("config/ias/", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Applies the relative-path rule to the file's manifest path.
    /// </summary>
    private static bool IsOperatorOnlyClientFile(ClientFileInfo file)
    {
        return IsOperatorOnlyRelativePath(file.Path);
    }
}
