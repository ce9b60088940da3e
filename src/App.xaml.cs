/*
 * Runs the WPF application: it allows a single instance through a named mutex, loads settings,
 * creates the main window and, unless "--notray" is passed, a tray icon. If settings fail to load,
 * a settings dialog is shown and loading is retried until it succeeds or the user cancels. Errors
 * are appended by background tasks to a daily log file in the application base directory. Those
 * tasks are queued so ShutdownApplication can wait up to a second for them before disposing the
 * window, tray icon and mutex. ExitConfirmed tells the startup and restart paths that shutdown has
 * begun, so they stop before using disposed objects.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using static System.AppDomain;

namespace MassLynxSampleMonitor;

public partial class App : Application, IDisposable
{
    // 使用线程安全队列保存后台日志任务
    private static readonly ConcurrentQueue<Task> _logTasks = new();
    /// <summary>
    /// Serializes the appends so concurrent log tasks never write to the file at the same time.
    /// </summary>
    private static readonly object _logLock = new(); // 同步文件访问
    /// <summary>
    /// Volatile because log tasks on pool threads clear it while other threads read it; nothing
    /// here sets it back to true.
    /// </summary>
    private static volatile bool _logEnabled = true;   // 日志发生错误时禁用
    private H.NotifyIcon.TaskbarIcon? _trayIcon;
    private MainWindow? _mainWindow;
    private Mutex? _appMutex;
    /// <summary>
    /// True only when this instance created the mutex and kept the lock taken in
    /// CheckSingleInstance; Dispose releases the mutex only in that case.
    /// </summary>
    private bool _ownsAppMutex;
    
    public string GetString(string key)
    {
        // FindResource throws when the key is missing, and the cast throws when the resource is
        // not a string.
        return (string)FindResource(key);
    }
    
    public static string GetString(string key, App? app = null)
    {
        // With no app given, this falls back to AppInstance, which is null when Current is not an
        // App, so the call then throws NullReferenceException.
        return (app ?? AppInstance).GetString(key);
    }

    public static void LogError(string message, Exception? ex = null)
    {
        // The flag is checked only when a task is queued, so tasks queued before a failure still
        // run and try to write.
        if (_logEnabled)
        {
            // 使用 ConcurrentQueue 保存后台任务，保证线程安全
            _logTasks.Enqueue(Task.Run(() =>
            {
                lock (_logLock)
                {
                    try
                    {
                        var time = DateTime.Now;
                        // The file name comes from the entry's local date, so entries written
                        // after midnight go to a new file.
                        var logPath = Path.Combine(CurrentDomain.BaseDirectory, $"ErrorLog_{time:yyyyMMdd}.txt");
                        // The exception's ToString follows the message and is empty when ex is
                        // null; a blank line separates entries.
                        var logEntry = $"[{time:HH:mm:ss}] {message}{Environment.NewLine}{ex}{Environment.NewLine}{Environment.NewLine}";

                        File.AppendAllText(logPath, logEntry);
                    }
                    catch (Exception log_ex)
                    {
                        // Disabling first stops further entries from being queued after one failed
                        // write.
                        _logEnabled = false;
                        
                        // The message box is posted to the UI dispatcher because this code runs on
                        // a pool thread.
                        AppInstance?.Dispatcher.BeginInvoke(() =>
                        {
                            MessageBox.Show("日志记录失败：" + log_ex.Message + "\n日志记录已停用", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                        });
                    }
                }
            }));
        }
    }

    public static void WaitForAllLogs()
    {
        try
        {
            // Running the async wait on a pool thread means awaiting it needs no UI context.
            // Wait(1000) stops blocking after one second, and the log tasks keep running.
            Task.Run(async () => await WaitForAllLogsAsync()).Wait(1000);
        }
        catch
        {
            // 忽略最终等待超时/异常（尽力而为）
        }
    }

    public static async Task WaitForAllLogsAsync()
    {
        var tasks = new List<Task>();
        // Takes what is queued now; tasks queued after the drain are not awaited, and drained
        // tasks leave the queue even if the wait times out.
        while (_logTasks.TryDequeue(out Task? task))
            tasks.Add(task);

        if (tasks.Count > 0)
            await Task.WhenAll(tasks);
    }
    
    public static App? AppInstance => Current as App;
    
    public static bool WriteSampleJson { get; set; } = true;

    public bool RunWithTray { get; private set; }

    public bool ExitConfirmed { get; set; }

    private bool? ShowSettingsDialog()
    {
        var settingsDialog = new SettingsWindow()
        {
            WindowStartupLocation = WindowStartupLocation.CenterScreen
        };

        // A window that was never shown cannot be an owner, so the dialog is centred on screen
        // instead.
        if (_mainWindow is { IsLoaded: true })
            settingsDialog.Owner = _mainWindow;

        // Callers read the result with ?? false, so a null result counts as cancel.
        return settingsDialog.ShowDialog();
    }

    /// <summary>
    /// Each failed load offers the settings dialog and calls itself again on OK, so repeated
    /// failures nest one call deeper each time. Cancel calls ShutdownApplication, which sets
    /// ExitConfirmed and returns here.
    /// </summary>
    private void ReadConfigFile()
    {
        if (File.Exists(ConfigSettings.SettingsFilePath))
        {
            try
            {
                ConfigSettings.ReadSettings(true);
            }
            catch (ArgumentException ex)
            {
                LogError($"加载设置失败：{ex.Message}", ex);
                MessageBox.Show($"加载设置失败: {ex.Message}", "错误");

                if (ShowSettingsDialog() ?? false)
                    ReadConfigFile();
                else
                    ShutdownApplication();
            }
            catch (Exception ex)
            {
                LogError($"加载设置失败：{ex.Message}", ex);
                MessageBox.Show($"加载设置失败: {ex.Message}", "错误");

                if (ShowSettingsDialog() ?? false)
                    ReadConfigFile();
                else
                    ShutdownApplication();
            }
        }
        else
        {
            // A missing file starts the same dialog flow; choosing Cancel in the warning box shuts
            // down without showing the dialog.
            if (MessageBox.Show((string)FindResource("WarningConfigNotConfigured"), (string)FindResource("WarningConfigFileMissing"), MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.OK)
            {
                if (ShowSettingsDialog() ?? false)
                    ReadConfigFile();
                else
                    ShutdownApplication();
            }
            else
                ShutdownApplication();
        }
    }

    private void InitializeApp()
    {
        // Reset because RestartApplication sets the flag before calling here; afterwards it is
        // true only if this initialization shut down.
        ExitConfirmed = false;

        if (_mainWindow == null)
        {
            do
            {
                try
                {
                    ReadConfigFile();

                    // Inside do-while, continue jumps to the loop condition. The loop ends once
                    // a main window exists or a shutdown has set ExitConfirmed.
                    if (ConfigSettings.CurrentSettings is null)
                        continue;

                    // Exceptions thrown by the MainWindow constructor go to the catch below, like
                    // failures in reading the settings.
                    _mainWindow = new MainWindow();
                    break;
                }
                catch (Exception ex)
                {
                    LogError($"初始化失败：{ex.Message}", ex);
                    MessageBox.Show($"初始化失败: {ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);

                    // On OK the loop retries reading the settings; on cancel ShutdownApplication
                    // sets ExitConfirmed and the loop ends.
                    if (ShowSettingsDialog() ?? false)
                        continue;
                    else
                        ShutdownApplication();
                }

            } while (_mainWindow is null && !ExitConfirmed);
        }

        if (ExitConfirmed) return;

        if (_trayIcon == null && RunWithTray)
        {
            // Created only once; RestartApplication does not call Dispose, so the same icon
            // survives restarts.
            _trayIcon = (H.NotifyIcon.TaskbarIcon)FindResource("TrayIcon");
            _trayIcon.ForceCreate(enablesEfficiencyMode: false);
        }
    }

    public void ShowNotification(string title, string message)
    {
        // Without a tray icon, for example after "--notray", notifications fall back to a modal
        // message box.
        if (_trayIcon == null)
        {
            MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Information);
        }
        else
        {
            _trayIcon.ShowNotification(title, message, H.NotifyIcon.Core.NotificationIcon.Info);
        }
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        try
        {
            // 单例检查
            if (!CheckSingleInstance())
            {
                MessageBox.Show((string)FindResource("WarningSingleInstance"), "单例运行警告", MessageBoxButton.OK, MessageBoxImage.Warning);
                ShutdownApplication();
                return;
            }

            // Matches the exact, case-sensitive argument "--notray".
            RunWithTray = !e.Args.Contains("--notray");

            InitializeApp();

            // 如果调用 ShutdownApplication 后直接跳过窗口显示，防止后续对已释放资源的操作
            if (ExitConfirmed) return;

            // Reaching this line means ExitConfirmed is false, and the loop in InitializeApp ends
            // only when the window exists or ExitConfirmed is true, so the window is not null
            // here.
            _mainWindow!.Show();
        }
        catch (Exception ex)
        {
            LogError($"程序启动失败：{ex.Message}", ex);
            MessageBox.Show($"程序启动失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            ShutdownApplication();
        }
    }

    private bool CheckSingleInstance()
    {
        try
        {
            // 使用 Local 命名空间，确保同一会话或用户下的单实例
            _appMutex = new Mutex(false, "MassLynxSampleMonitor", out bool createdNew);

            // 尝试获取互斥体（最多等待1秒）
            if (_appMutex.WaitOne(1_000, false))
            {
                // 获取成功；若互斥体并非本实例创建，则释放所有权
                if (!createdNew)
                {
                    _appMutex.ReleaseMutex();
                }

                // Ownership is kept only in the case where the name was new and the lock was
                // taken, which is the single case that returns true.
                _ownsAppMutex = createdNew;
                return createdNew;
            }
            else
            {
                // 获取失败，说明已有实例运行
                return false;
            }
        }
        catch (Exception ex)
        {
            LogError("单例检查失败", ex);
            return false; // 安全默认处理
        }
    }

    /// <summary>
    /// The flag is set first so that loops and callers stop. force_close throws on purpose to reach
    /// Environment.Exit(0), and an exception from any earlier step ends there too.
    /// </summary>
    public void ShutdownApplication(bool force_close = false)
    {
        try
        {
            ExitConfirmed = true;
            WaitForAllLogs();
            Dispose();
            Shutdown();
            if (force_close) throw new Exception();
        }
        catch
        {
            Environment.Exit(0);
        }
    }

    private void DisposeMainWindow()
    {
        if (_mainWindow != null)
        {
            // Close comes before Dispose, and the field is cleared so InitializeApp builds a new
            // window.
            _mainWindow.Close();
            _mainWindow.Dispose();
            _mainWindow = null;
        }
    }
    
    /// <summary>
    /// A restart recreates only the main window and reloads settings; the tray icon and mutex stay
    /// in place.
    /// </summary>
    public void RestartApplication()
    {
        ExitConfirmed = true;
        DisposeMainWindow();
        InitializeApp();

        if (ExitConfirmed) return;
        
        _mainWindow!.Show();
    }

    /// <summary>
    /// Every field is cleared after it is released, so a second call does nothing.
    /// </summary>
    public void Dispose()
    {
        // 释放主窗口资源
        DisposeMainWindow();
        
        // 释放托盘图标
        if (_trayIcon != null)
        {
            _trayIcon.Visibility = Visibility.Collapsed;
            _trayIcon.Dispose();
            _trayIcon = null;
        }

        // 释放单例互斥体
        if (_appMutex != null)
        {
            try
            {
                // 仅释放单例检查时获得的所有权（WaitOne 会再次获取，不能用来检查）
                if (_ownsAppMutex)
                {
                    // ReleaseMutex throws ApplicationException when called from a thread that does
                    // not own the mutex; that exception is logged below, not rethrown.
                    _appMutex.ReleaseMutex();
                }
                // 如果未持有，则不释放
            }
            catch (Exception ex)
            {
                // 记录或忽略异常（不应抛出）
                LogError("互斥体释放失败：" + ex.Message, ex);
            }

            // The handle is closed whether or not the release succeeded.
            _appMutex.Dispose();
            _appMutex = null;
        }
    }

    private void OnShowWindowRequested(object sender, RoutedEventArgs e)
    {
        // BeginInvoke queues the work on the dispatcher, so it runs after the current event
        // handler returns.
        Dispatcher.BeginInvoke(() =>
        {
            if (_mainWindow == null) return;
            _mainWindow.Show();
            _mainWindow.Activate();
            // Setting the state to Normal restores a minimized window after it is shown and
            // activated.
            _mainWindow.WindowState = WindowState.Normal;
        });
    }

    private void OnShowSettingsRequested(object sender, RoutedEventArgs e)
    {
        Dispatcher.BeginInvoke(() =>
        {
            if (ShowSettingsDialog() ?? false)
            {
                // A restart happens only if the dialog returned true and the user then confirms.
                if (MessageBox.Show((string)FindResource("ConfirmRestart"), (string)FindResource("RestartRequired"), MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK)
                {
                    RestartApplication();
                }
            }
        });
    }

    private void OnExitRequested(object sender, RoutedEventArgs e)
    {
        Dispatcher.BeginInvoke(() =>
        {
            Window? activeWindow = null;
            
            // The confirmation box is owned by the main window only when that window is loaded;
            // otherwise it is shown without an owner.
            if (_mainWindow is { IsLoaded: true })
                activeWindow = _mainWindow;

            if ((activeWindow is null ? MessageBox.Show((string)FindResource("ConfirmExit"), (string)FindResource("TitleExitConfirm"), MessageBoxButton.OKCancel, MessageBoxImage.Question) : MessageBox.Show(activeWindow, (string)FindResource("ConfirmExit"), (string)FindResource("TitleExitConfirm"), MessageBoxButton.OKCancel, MessageBoxImage.Question)) == MessageBoxResult.OK)
            {
                ShutdownApplication();
            }
        });
    }
}
