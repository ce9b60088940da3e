/*
 * Shows a grid of sample trays and lets the user lock queued sample positions for a chosen number
 * of hours. The status reader's snapshot of queued sample lists (each mapped to tray positions)
 * flows through IniChangeCallback into ProcessQueuedSPLInfo, which recomputes each cell's status
 * and saves the tray state to sample.json. The window then rebuilds the queue list and the lock
 * list. Clicks on a sample button, rubber-band drag selections and clicks on list entries all end
 * in HandleSelection, which decides between unlocking, locking through a dialog, or just showing
 * information. Hovering over any of these highlights the matching items in the other views.
 */
using H.NotifyIcon;
using Ookii.Dialogs.Wpf;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace MassLynxSampleMonitor
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window, IDisposable
    {
        /// <summary>
        /// Owns every SampleCell; iterating it yields all cells across all trays, and it raises the
        /// per-button mouse events and the per-list update events handled below.
        /// </summary>
        private readonly SamplePanelGroup _samplePanels;
        /// <summary>
        /// Queue-list TextBlocks cached by list name, so each one gets its mouse handlers only once
        /// and is reused on every refresh.
        /// </summary>
        private readonly Dictionary<string, TextBlock> _queuedTextBlockDict;
        /// <summary>
        /// Lock-list TextBlocks cached per cell, for the same reason as the queue cache.
        /// </summary>
        private readonly Dictionary<SampleCell, TextBlock> _lockedTextBlockDict;
        private readonly TextBlock _emptyQueueTextBlock;
        private readonly TextBlock _emptyLockTextBlock;

        /// <summary>
        /// True between a left press on the tray area and the matching release; only then do mouse
        /// moves update the selection rectangle.
        /// </summary>
        private bool _isDragging = false;
        /// <summary>
        /// Drag origin in MainGrid coordinates; together with the current pointer it defines the
        /// selection rectangle.
        /// </summary>
        private Point _startPoint;

        private readonly DispatcherTimer _mouseMoveThrottleTimer;
        /// <summary>
        /// Set by mouse moves and consumed by the timer tick, so many moves within one 16 ms
        /// interval cause a single redraw.
        /// </summary>
        private bool _needsUpdateSelection = false;
        /// <summary>
        /// Serializes the read of sample.json in the constructor and the write in
        /// ProcessQueuedSPLInfo.
        /// </summary>
        private readonly object _sampleJsonLock = new object();
        /// <summary>
        /// Serializes IniChangeCallback, because both the constructor and the reader's
        /// OnStatusUpdated event call it.
        /// </summary>
        private readonly object _iniUpdateLock = new object();

        private readonly MassLynxStatusINIReader iniReader;
        /// <summary>
        /// Checks the configured status file and list directory, and only warns if either is
        /// missing. It subscribes to the reader and reads an initial status. It builds the tray
        /// model from the cache when that cache matches and the user agrees, otherwise it builds an
        /// empty one, and then applies the initial status.
        /// </summary>
        public MainWindow()
        {
            try
            {
                InitializeComponent();

                if (!File.Exists(ConfigSettings.CurrentSettings.StatusIniPath))
                {
                    MessageBox.Show((string)FindResource("ErrorStatusIniNotFound"), "警告", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                if (!Directory.Exists(ConfigSettings.CurrentSettings.SPLDirectory))
                {
                    MessageBox.Show((string)FindResource("ErrorSPLDirectoryNotFound"), "警告", MessageBoxButton.OK, MessageBoxImage.Warning);
                }

                _queuedTextBlockDict = new Dictionary<string, TextBlock>();
                _lockedTextBlockDict = new Dictionary<SampleCell, TextBlock>();
                _emptyQueueTextBlock = new TextBlock()
                {
                    Text = (string)FindResource("EmptyQueueText"),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(20),
                    FontStyle = FontStyles.Italic
                };
                _emptyLockTextBlock = new TextBlock()
                {
                    Text = (string)FindResource("EmptyLockText"),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(20),
                    FontStyle = FontStyles.Italic
                };

                iniReader = new MassLynxStatusINIReader();
                // Subscribed before the first UpdateStatus, so later status changes take the same
                // path as the initial one.
                iniReader.OnStatusUpdated += IniChangeCallback;
                iniReader.UpdateStatus();
                var initStatus = iniReader.GetStatusQueueInfo();

                // Any failure in this block leaves _samplePanels null, for example a missing
                // sample.json, bad JSON or a cached array too short for a tray. The fallback below
                // then builds a fresh group.
                try
                {
                    SampleCellInfo[] cachedInfos;
                    lock (_sampleJsonLock)
                    {
                        cachedInfos = JsonSerializer.Deserialize<IEnumerable<SampleCellInfo>>(File.ReadAllText("sample.json"))?.ToArray() ?? Array.Empty<SampleCellInfo>();
                    }

                    // The cache is offered only if it holds at least one locked list and every
                    // queued entry has a position whose cached cell is compatible with that list
                    // being Queued. One entry without a position rejects the cache. An empty
                    // status passes All trivially.
                    if (cachedInfos.Any(s => !string.IsNullOrEmpty(s.lockSpl)) &&
                            initStatus.All(kvp => kvp.Value.All(s =>
                            {
                                if (!s.Value.HasValue)
                                {
                                    return false;
                                }
                                // Positions are 1-based, and the cache is a flat array in tray,
                                // then row, then column order. With 8 rows and 12 columns, tray 2
                                // row 3 column 4 gives 1*96 + 2*12 + 3 = 123.
                                var index = (s.Value.Value.panel - 1) * ConfigSettings.CurrentSettings.PanelRows * ConfigSettings.CurrentSettings.PanelColumns
                                    + (s.Value.Value.row - 1) * ConfigSettings.CurrentSettings.PanelColumns
                                    + s.Value.Value.column - 1;
                                return cachedInfos.Length > index && cachedInfos[index].IsStatusCompatible(kvp.Key, SampleStatus.Queued);
                            })) &&
                            MessageBox.Show("是否加载缓存的样品盘状态？\n如果您上次关闭软件后动了里面已经存在的的样品，请选择[取消]", "缓存检测", MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK)
                    {
                        _samplePanels = new SamplePanelGroup(ConfigSettings.CurrentSettings.PanelCount, ConfigSettings.CurrentSettings.PanelRows, ConfigSettings.CurrentSettings.PanelColumns, cachedInfos);
                    }
                }
                catch
                {
                }

                // Reached when the cache was absent, rejected, declined or unreadable.
                if (_samplePanels == null)
                {
                    _samplePanels = new SamplePanelGroup(ConfigSettings.CurrentSettings.PanelCount, ConfigSettings.CurrentSettings.PanelRows, ConfigSettings.CurrentSettings.PanelColumns);
                }
                _samplePanels.OnSampleCellButtonMouseEnter += OnSampleButtonMouseEnter;
                _samplePanels.OnSampleCellButtonMouseLeave += OnSampleButtonMouseLeave;
                _samplePanels.OnSampleCellButtonMouseClick += OnSampleButtonClick;
                _samplePanels.OnSamplePanelSPLUpdated += OnSamplePanelSPLUpdated;
                // Applies the initial snapshot only after the handlers are attached, so its queue
                // refresh reaches OnSamplePanelSPLUpdated.
                IniChangeCallback(initStatus, true);
                // Created stopped; the mouse-move handler starts it and mouse-up stops it.
                _mouseMoveThrottleTimer = new DispatcherTimer()
                {
                    Interval = TimeSpan.FromMilliseconds(16) // 约60 FPS
                };
                _mouseMoveThrottleTimer.Tick += OnThrottledMouseMove;
            }
            catch (Exception ex)
            {
                // Detaches whatever was already wired before the exception propagates.
                Dispose();
                throw ex;
            }
        }

        /// <summary>
        /// Adds one queue-list entry for a single list. When Cells is null, it adds the empty
        /// placeholder instead. The entry text is "Index-SPL (n)", where n counts only Queued or
        /// Locked cells, so 5 cells with 4 in those states under index 3 and list abc read "3-abc
        /// (4)".
        /// </summary>
        private void OnSamplePanelSPLUpdated(object sender, SamplePanelGroup.SampleCellSPLEventArgs e)
        {
            var sampleCells = e.Cells?.ToArray();
            if (sampleCells == null)
            {
                QueueContainer.Children.Add(_emptyQueueTextBlock);
                return;
            }
            var splStatus = $"{e.Index}-{e.SPL} ({sampleCells.Count(s => s.OccupyStatus == SampleStatus.Queued || s.OccupyStatus == SampleStatus.Locked)})";
            var textBlock = GetOrCreateQueuedTextBlock(e.SPL);
            // The entry may be cached and still bold from an earlier hover, so its weight is
            // reset.
            textBlock.FontWeight = FontWeights.Normal;
            textBlock.Text = splStatus;
            // The hover and click handlers below read this pair to find the list name and its
            // cells.
            textBlock.Tag = new Tuple<string, SampleCell[]>(e.SPL, sampleCells);
            
            // Nothing here clears QueueContainer; UpdateQueueAndLockInfo clears it before the
            // entries are produced.
            QueueContainer.Children.Add(textBlock);
        }

        /// <summary>
        /// Bolds the queue entry for the hovered cell's list, if the cell has one, and bolds the
        /// cell's own lock entry.
        /// </summary>
        private void OnSampleButtonMouseEnter(object sender, MouseEventArgs e)
        {
            var cell = (SampleCell)((Button)sender).Tag;
            if (!string.IsNullOrEmpty(cell.LockedSPL))
            {
                foreach (var item in QueueContainer.Children.OfType<TextBlock>())
                {
                    if (item.Tag is Tuple<string, SampleCell[]> pair && pair.Item1 == cell.LockedSPL)
                    {
                        item.FontWeight = FontWeights.Bold;
                        break;
                    }
                }
            }

            foreach (var item in LockInfoContainer.Children.OfType<TextBlock>())
            {
                if (item.Tag is SampleCell resultCell && resultCell == cell)
                {
                    item.FontWeight = FontWeights.Bold;
                    break;
                }
            }
        }

        /// <summary>
        /// Undoes the bolding done on mouse enter. It unbolds every queue entry with that list
        /// name, not just the first.
        /// </summary>
        private void OnSampleButtonMouseLeave(object sender, MouseEventArgs e)
        {
            var cell = (SampleCell)((Button)sender).Tag;
            if (!string.IsNullOrEmpty(cell.LockedSPL))
            {
                foreach (var item in QueueContainer.Children.OfType<TextBlock>())
                {
                    if (item.Tag is Tuple<string, SampleCell[]> pair && pair.Item1 == cell.LockedSPL)
                    {
                        item.FontWeight = FontWeights.Normal;
                    }
                }
            }

            foreach (var item in LockInfoContainer.Children.OfType<TextBlock>())
            {
                if (item.Tag is SampleCell resultCell && resultCell == cell)
                {
                    item.FontWeight = FontWeights.Normal;
                    break;
                }
            }
        }

        /// <summary>
        /// Routes a single button click through the same decision path as a drag selection.
        /// </summary>
        private void OnSampleButtonClick(object sender, RoutedEventArgs e)
        {
            var cell = (SampleCell)((Button)sender).Tag;
            HandleSelection([cell]);
        }

        /// <summary>
        /// Runs synchronously on the UI thread, so it can be called from the reader's callback
        /// thread. The first callback empties QueueContainer, which OnSamplePanelSPLUpdated only
        /// adds to; UpdateLockStatus is passed as the second callback.
        /// </summary>
        private void UpdateQueueAndLockInfo()
        {
            Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.DataBind, () =>
            {
                _samplePanels.UpdateInfoWithSPLAndStateChange(() =>
                {
                    QueueContainer.Children.Clear();
                },
                UpdateLockStatus);
            });
        }

        /// <summary>
        /// When shouldUpdateQueue is false, only the last-update timestamp is refreshed.
        /// </summary>
        private void IniChangeCallback(IEnumerable<KeyValuePair<string, IEnumerable<KeyValuePair<int, SampleCellPosition?>>>> newStatus, bool shouldUpdateQueue = true)
        {
            lock (this._iniUpdateLock)
            {
                if (shouldUpdateQueue)
                {
                    ProcessQueuedSPLInfo(newStatus);
                }
                UpdateLastUpdateTimeDisplay();
            }
        }

        /// <summary>
        /// Rebuilds all cell states from expiry times and the current queue snapshot, refreshes
        /// both lists, and then saves the tray state. The first pass handles expiry: a cell with no
        /// expiry becomes Available, one with a future expiry becomes Locked, and one with a past
        /// expiry becomes Available and loses its expiry. The second pass marks each positioned
        /// entry as Queued, which overrides the first pass.
        /// </summary>
        private void ProcessQueuedSPLInfo(IEnumerable<KeyValuePair<string, IEnumerable<KeyValuePair<int, SampleCellPosition?>>>> queuedSPLInfo)
        {
            // Automatic per-cell visual updates are off during the bulk change and are switched
            // back on before the lists refresh.
            SampleCell.EnableAutoStateStyleUpdate = false;
            SampleCell.EnableAutoSPLContentStringUpdate = false;
            foreach (var cell in _samplePanels)
            {
                if (!cell.ExpireTime.HasValue)
                {
                    cell.OccupyStatus = SampleStatus.Available;
                    continue;
                }
                if ((DateTime.Now < cell.ExpireTime))
                {
                    cell.OccupyStatus = SampleStatus.Locked;
                    continue;
                }
                //已过期,恢复到可用状态
                cell.OccupyStatus = SampleStatus.Available;
                cell.ExpireTime = null;
            }

            //将有新序列的按钮状态改为queued
            foreach (var kvp in queuedSPLInfo)
            {
                // Entries without a position are skipped.
                var cellIndexCollection = kvp.Value.Select(s => s.Value)
                    .OfType<SampleCellPosition>();
                foreach (var cellIndex in cellIndexCollection)
                {
                    // Positions outside the configured tray, row or column ranges are ignored
                    // rather than indexed.
                    if (cellIndex.panel >= 1 && cellIndex.panel <= _samplePanels.PanelCount &&
                        cellIndex.row >= 1 && cellIndex.row <= _samplePanels.RowCount &&
                        cellIndex.column >= 1 && cellIndex.column <= _samplePanels.ColumnCount)
                    {
                        var cell = _samplePanels[cellIndex];
                        if (cell != null)
                        {
                            cell.OccupyStatus = SampleStatus.Queued;
                            // A lock belongs to a specific list. If the cell now holds a sample
                            // from another list, the old expiry is dropped; a cell still queued
                            // for the same list keeps its expiry.
                            if (cell.LockedSPL != kvp.Key)
                            {
                                cell.ExpireTime = null;
                            }
                            cell.LockedSPL = kvp.Key;
                        }
                    }
                }
            }
            SampleCell.EnableAutoStateStyleUpdate = true;
            SampleCell.EnableAutoSPLContentStringUpdate = true;
            UpdateQueueAndLockInfo();
            // A failed save is only logged. The in-memory state stays current, and the next status
            // update tries the write again.
            try
            {
                lock (_sampleJsonLock)
                {
                    File.WriteAllText("sample.json", JsonSerializer.Serialize(_samplePanels.SerializeInfo));
                }
            }
            catch(Exception e)
            {
                App.LogError($"写入状态文件失败: {e.Message}", e);
            }
        }

        /// <summary>
        /// Returns the cached entry for a list name, creating it and wiring its handlers on the
        /// first request.
        /// </summary>
        private TextBlock GetOrCreateQueuedTextBlock(string spl)
        {
            if (!_queuedTextBlockDict.TryGetValue(spl, out var textBlock))
            {
                textBlock = new TextBlock
                {
                    Margin = new Thickness(5),
                    FontWeight = FontWeights.Normal,
                    FontSize = 14
                };
                textBlock.MouseEnter += OnQueuedTextBlockMouseEnter;
                textBlock.MouseLeave += OnQueuedTextBlockMouseLeave;
                textBlock.PreviewMouseLeftButtonUp += OnQueuedTextBlockClick;

                _queuedTextBlockDict[spl] = textBlock;
            }
            return textBlock;
        }

        /// <summary>
        /// Same as GetOrCreateQueuedTextBlock but keyed by cell; the Tag is set once here because
        /// the cell never changes for that entry.
        /// </summary>
        private TextBlock GetOrCreateLockedTextBlock(SampleCell cell)
        {
            if (!_lockedTextBlockDict.TryGetValue(cell, out var textBlock))
            {
                textBlock = new TextBlock
                {
                    Margin = new Thickness(5),
                    FontWeight = FontWeights.Normal,
                    FontSize = 14,
                    Tag = cell
                };
                textBlock.MouseEnter += OnLockedTextBlockMouseEnter;
                textBlock.MouseLeave += OnLockedTextBlockMouseLeave;
                textBlock.PreviewMouseLeftButtonUp += OnLockedTextBlockClick;
                _lockedTextBlockDict[cell] = textBlock;
            }
            return textBlock;
        }

        /// <summary>
        /// Clicking a queue entry selects every cell that was stored with it, which usually leads
        /// to a lock request for the whole list.
        /// </summary>
        private void OnQueuedTextBlockClick(object sender, MouseButtonEventArgs e)
        {
            var textBlock = (TextBlock)sender;
            var pair = (Tuple<string, SampleCell[]>)textBlock.Tag;
            HandleSelection(pair.Item2);
        }

        /// <summary>
        /// Highlights all buttons of the hovered list.
        /// </summary>
        private void OnQueuedTextBlockMouseEnter(object sender, MouseEventArgs e)
        {
            var textBlock = (TextBlock)sender;
            textBlock.FontWeight = FontWeights.Bold;
            var pair = (Tuple<string, SampleCell[]>)textBlock.Tag;
            foreach (var item in pair.Item2)
            {
                item.ButtonSelected = true;
            }
        }

        private void OnQueuedTextBlockMouseLeave(object sender, MouseEventArgs e)
        {
            var textBlock = (TextBlock)sender;
            textBlock.FontWeight = FontWeights.Normal;
            var pair = (Tuple<string, SampleCell[]>)textBlock.Tag;
            foreach (var item in pair.Item2)
            {
                item.ButtonSelected = false;
            }
        }

        /// <summary>
        /// Lists every cell that has an expiry time, whatever its current status. It clears the
        /// panel first and shows the placeholder when no cell qualifies. It runs synchronously on
        /// the UI thread.
        /// </summary>
        private void UpdateLockStatus()
        {
            Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.DataBind, () =>
            {
                LockInfoContainer.Children.Clear();
                var isEmpty = true;
                foreach (var cell in _samplePanels)
                {
                    if (cell.ExpireTime.HasValue)
                    {
                        isEmpty = false;
                        var textBlock = GetOrCreateLockedTextBlock(cell);
                        // Resets any bold left over from an earlier hover on this cached entry.
                        textBlock.FontWeight = FontWeights.Normal;
                        textBlock.Text = cell.CellString;
                        LockInfoContainer.Children.Add(textBlock);
                    }
                }
                if (isEmpty)
                {
                    LockInfoContainer.Children.Add(_emptyLockTextBlock);
                }
            });
        }

        /// <summary>
        /// Clicking a lock entry selects only that cell; since it has an expiry, HandleSelection
        /// offers to unlock it.
        /// </summary>
        private void OnLockedTextBlockClick(object sender, MouseButtonEventArgs e)
        {
            var textBlock = (TextBlock)sender;
            var resultCell = (SampleCell)textBlock.Tag;
            HandleSelection([resultCell]);
        }

        private void OnLockedTextBlockMouseEnter(object sender, MouseEventArgs e)
        {
            var textBlock = (TextBlock)sender;
            textBlock.FontWeight = FontWeights.Bold;
            var resultCell = (SampleCell)textBlock.Tag;
            resultCell.ButtonSelected = true;
        }

        private void OnLockedTextBlockMouseLeave(object sender, MouseEventArgs e)
        {
            var textBlock = (TextBlock)sender;
            textBlock.FontWeight = FontWeights.Normal;
            var resultCell = (SampleCell)textBlock.Tag;
            resultCell.ButtonSelected = false;
        }

        /// <summary>
        /// Builds one tray grid. Row 0 and column 0 hold the headers and are 30 units wide; each
        /// sample slot is 48 by 48. The buttons themselves are placed later by AttachToGrid.
        /// </summary>
        private Grid CreateSamplePanelGrid()
        {
            var grid = new Grid
            {
                Style = (Style)FindResource("PanelGridStyle")
            };

            // 定义列
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(30) });
            for (int c = 0; c < _samplePanels.ColumnCount; c++)
            {
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(48) });
            }

            // 定义行
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(30) });
            for (int r = 0; r < _samplePanels.RowCount; r++)
            {
                grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(48) });
            }

            // 添加行列标题
            for (int c = 0; c < _samplePanels.ColumnCount; c++)
            {
                var header = new TextBlock
                {
                    Text = (c + 1).ToString()
                };
                Grid.SetRow(header, 0);
                Grid.SetColumn(header, c + 1);
                grid.Children.Add(header);
            }

            for (int r = 0; r < _samplePanels.RowCount; r++)
            {
                var header = new TextBlock
                {
                    Text = ((char)(65 + r)).ToString()
                };
                Grid.SetRow(header, r + 1);
                Grid.SetColumn(header, 0);
                grid.Children.Add(header);
            }

            return grid;
        }

        /// <summary>
        /// Until the app marks the exit as confirmed, closing never closes the window directly. In
        /// tray mode it hides the window and shows a notification; otherwise it asks for
        /// confirmation and delegates the shutdown to the app.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // 处理窗口关闭逻辑
            if (App.AppInstance.RunWithTray)
            {
                if (!App.AppInstance.ExitConfirmed)
                {
                    e.Cancel = true;
                    this.Hide();
                    App.AppInstance.ShowNotification((string)FindResource("TrayNotificationTitle"), (string)FindResource("TrayNotificationMessage"));
                }
            }
            else
            {
                // 如果还没有确认退出，则显示确认对话框
                if (!App.AppInstance.ExitConfirmed)
                {
                    e.Cancel = true;
                    if (MessageBox.Show((string)FindResource("ConfirmExit"), (string)FindResource("TitleExitConfirm"),
                                    MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK)
                    {
                        // 用户点击确定，正常关闭
                        App.AppInstance.ShutdownApplication(false);
                    }
                }
            }
        }

        /// <summary>
        /// Also called from the failing constructor, so the timer, tray group and reader are
        /// checked for null before use.
        /// </summary>
        public void Dispose()
        {
            _mouseMoveThrottleTimer?.Stop();
            // Unhooks the handlers on every cached list entry before dropping the caches.
            ClearTextBlockDictionaries();
            if (_samplePanels != null)
            {
                _samplePanels.OnSampleCellButtonMouseEnter -= OnSampleButtonMouseEnter;
                _samplePanels.OnSampleCellButtonMouseLeave -= OnSampleButtonMouseLeave;
                _samplePanels.OnSampleCellButtonMouseClick -= OnSampleButtonClick;
                _samplePanels.OnSamplePanelSPLUpdated -= OnSamplePanelSPLUpdated;
            }
            _samplePanels?.Dispose();
            iniReader?.Dispose();
        }

        private void ClearTextBlockDictionaries()
        {
            // 移除所有动态创建的TextBlock的事件处理器
            foreach (var kvp in _queuedTextBlockDict)
            {
                kvp.Value.MouseEnter -= OnQueuedTextBlockMouseEnter;
                kvp.Value.MouseLeave -= OnQueuedTextBlockMouseLeave;
                kvp.Value.PreviewMouseLeftButtonUp -= OnQueuedTextBlockClick;
            }
            _queuedTextBlockDict.Clear();
            foreach (var kvp in _lockedTextBlockDict)
            {
                kvp.Value.MouseEnter -= OnLockedTextBlockMouseEnter;
                kvp.Value.MouseLeave -= OnLockedTextBlockMouseLeave;
                kvp.Value.PreviewMouseLeftButtonUp -= OnLockedTextBlockClick;
            }
            _lockedTextBlockDict.Clear();
        }

        /// <summary>
        /// Creates one titled container and grid per tray, numbered from 1. It then passes the
        /// grids in tray order to the group, which places the buttons.
        /// </summary>
        private void CreateSamplePanelsUI()
        {
            SamplePanelsContainer.Children.Clear();

            // 创建所有样品盘网格，然后链接
            var panelGrids = new Grid[_samplePanels.PanelCount];
            for (int i = 0; i < _samplePanels.PanelCount; i++)
            {
                // 为每个样品盘创建容器
                var panelContainer = new StackPanel
                {
                    Style = (Style)FindResource("PanelContainerStyle")
                };

                // 添加样品盘标题
                var panelTitle = new TextBlock
                {
                    Text = (string)FindResource("TitleSampleTray") + (i + 1),
                    Style = (Style)FindResource("PanelTitleStyle")
                };
                panelContainer.Children.Add(panelTitle);

                // 创建样品盘网格
                var grid = CreateSamplePanelGrid();
                panelGrids[i] = grid;
                panelContainer.Children.Add(grid);

                SamplePanelsContainer.Children.Add(panelContainer);
            }
            this._samplePanels.AttachToGrid(panelGrids);
        }

        /// <summary>
        /// The status monitor is started only once the window is loaded, and the trays are built
        /// after it.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            iniReader.InitializeStatusMonitor();
            CreateSamplePanelsUI();
            UpdateLastUpdateTimeDisplay();
        }
        
        /// <summary>
        /// Timer tick for the drag: it redraws only if a mouse move happened since the last tick.
        /// </summary>
        private void OnThrottledMouseMove(object sender, EventArgs e)
        {
            if (_needsUpdateSelection)
            {
                UpdateSelectionVisual();
                _needsUpdateSelection = false;
            }
        }

        /// <summary>
        /// Computes the rectangle from the drag origin and the current pointer, so dragging up or
        /// left still gives a positive width and height. Every cell whose button intersects the
        /// rectangle is marked selected, and every other cell is unmarked.
        /// </summary>
        private void UpdateSelectionVisual()
        {
            var currentPoint = Mouse.GetPosition(MainGrid);

            // 计算选择框的坐标和尺寸
            var left = Math.Min(_startPoint.X, currentPoint.X);
            var top = Math.Min(_startPoint.Y, currentPoint.Y);
            var width = Math.Abs(currentPoint.X - _startPoint.X);
            var height = Math.Abs(currentPoint.Y - _startPoint.Y);

            // 设置选择框属性
            Canvas.SetLeft(SelectionRectangle, left);
            Canvas.SetTop(SelectionRectangle, top);
            SelectionRectangle.Width = width;
            SelectionRectangle.Height = height;

            // 获取选择框的坐标信息
            var selectionRect = new Rect(left, top, width, height);

            // 更新所有按钮的选择状态
            foreach (var panelCell in this._samplePanels)
            {
                panelCell.ButtonSelected = panelCell.TestRectIntersects(selectionRect, MainGrid);
            }
        }

        /// <summary>
        /// Reads the rectangle back from the drawn SelectionRectangle. Where is deferred, so each
        /// enumeration in HandleSelection retests the cells against this captured rectangle.
        /// </summary>
        private IEnumerable<SampleCell> CollectSelectedCells()
        {
            var selectionRect = new Rect(
                Canvas.GetLeft(SelectionRectangle),
                Canvas.GetTop(SelectionRectangle),
                SelectionRectangle.Width,
                SelectionRectangle.Height
            );

            // 收集选中的样品盘
            return _samplePanels.Where(cell => cell.TestRectIntersects(selectionRect, MainGrid));
        }

        /// <summary>
        /// All cells with an expiry offers to unlock them. All cells without an expiry and all
        /// Queued, for one list, requests a lock. Every other mix only shows information with a
        /// hint. A selection that mixes locked and unlocked cells falls into the last case.
        /// </summary>
        private void HandleSelection(IEnumerable<SampleCell> selectedCells)
        {
            if (selectedCells.Count() == 0)
            {
                return;
            }
            if (selectedCells.All(a => a.ExpireTime.HasValue))
            {
                var confirmMessage = new System.Text.StringBuilder();
                confirmMessage.AppendLine((string)FindResource("ConfirmUnlock"));
                confirmMessage.AppendLine((string)FindResource("InfoSampleInfo"));
                foreach (var cell in selectedCells)
                {
                    confirmMessage.AppendLine(cell.CellString);
                }
                if (MessageBox.Show(confirmMessage.ToString(), (string)FindResource("TitleCancelLock"),
                    MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK)
                {
                    foreach (var cell in selectedCells)
                    {
                        // Clearing the expiry releases the lock. Only a Locked status reverts to
                        // Available; a Queued cell stays Queued.
                        cell.ExpireTime = null;
                        if (cell.OccupyStatus == SampleStatus.Locked)
                        {
                            cell.OccupyStatus = SampleStatus.Available;
                        }
                    }
                    UpdateLockStatus();
                }
                return;
            }

            if (selectedCells.All(a => (!a.ExpireTime.HasValue)) && selectedCells.All(a => a.OccupyStatus == SampleStatus.Queued))
            {
                //判断这是否是同一个SPL
                var splGroups = selectedCells.GroupBy(s => s.LockedSPL);
                if (splGroups.Count() == 1)
                {
                    var splGroup = splGroups.First();
                    var splValue = splGroup.Key;
                    //判断这个序列已锁定数量
                    var countSelectedQueue = _samplePanels.Where(s => s.LockedSPL == splValue && s.ExpireTime.HasValue)
                        .Union(splGroup)
                        .Count();
                    //数量不能超过最大可锁定数量
                    if (countSelectedQueue <= ConfigSettings.CurrentSettings.MaxLockCount)
                    {
                        HandleLockProcess(selectedCells);
                    }
                    else
                    {
                        OnlyShowSelectedCellInfo(selectedCells, $"提示：一次不能锁定超过{ConfigSettings.CurrentSettings.MaxLockCount}个样品");
                    }
                    return;
                }
                OnlyShowSelectedCellInfo(selectedCells, (string)FindResource("InfoSelectSameUser"));
            }
            else
            {
                OnlyShowSelectedCellInfo(selectedCells, (string)FindResource("InfoSelectQueuedOnly"));
            }
        }

        /// <summary>
        /// Lists the first 10 cells and then a single total line, so 12 cells give 10 lines plus a
        /// line showing 12. Exactly 10 cells give no total line.
        /// </summary>
        private void OnlyShowSelectedCellInfo(IEnumerable<SampleCell> sampleCells, string? tip = null)
        {
            var message = new System.Text.StringBuilder();
            message.AppendLine((string)FindResource("InfoSelectedSampleInfo"));

            // 显示前10个选中的样品盘
            var cells = sampleCells.ToArray();
            for (int i = 0; i < cells.Length; i++)
            {
                if (i < 10)
                {
                    message.AppendLine(cells[i].CellString);
                }
                else
                {
                    message.AppendLine($"... (共{cells.Length}个)");
                    break;
                }
            }
            if (!string.IsNullOrEmpty(tip))
            {
                message.AppendLine();
                message.AppendLine(tip);
            }
            MessageBox.Show(message.ToString(), (string)FindResource("TitleSelectedSampleInfo"));
        }

        /// <summary>
        /// Opens the lock-time dialog for the given cells. If confirmed, each cell gets an expiry
        /// of now plus LockTime hours, and any Queued cell becomes Locked. Styles are re-enabled
        /// and both lists refresh even when the dialog is cancelled.
        /// </summary>
        private void HandleLockProcess(IEnumerable<SampleCell> sampleCells)
        {
            var lockTimeInput = new SelectionWindow(sampleCells);
            // The window is made owner only while it is shown and loaded; otherwise, for example
            // when hidden in the tray, the dialog is centred on screen.
            if (Visibility == Visibility.Visible && IsLoaded)
            {
                lockTimeInput.Owner = this;
            }
            else
            {
                lockTimeInput.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }

            if (lockTimeInput.ShowDialog() == true)
            {
                SampleCell.EnableAutoStateStyleUpdate = false;
                foreach (var cell in sampleCells)
                {
                    cell.ExpireTime = DateTime.Now.AddHours(lockTimeInput.LockTime);
                    if(cell.OccupyStatus == SampleStatus.Queued)
                    {
                        cell.OccupyStatus = SampleStatus.Locked;
                    }
                }
            }
            SampleCell.EnableAutoStateStyleUpdate = true;
            UpdateQueueAndLockInfo();
        }

        /// <summary>
        /// Shows the reader's last update time, or a resource text when none has been recorded yet.
        /// It runs synchronously on the UI thread.
        /// </summary>
        private void UpdateLastUpdateTimeDisplay()
        {
            Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.DataBind, () =>
            {
                var time = iniReader.LastUpdateTime;

                if (time.HasValue)
                {
                    LastUpdateTimeTextBlock.Text = $"最后更新时间：{time.Value:yyyy-MM-dd HH:mm:ss}";
                }
                else
                {
                    LastUpdateTimeTextBlock.Text = (string)FindResource("NoUpdateTime");
                }
            });
        }

        /// <summary>
        /// Preview events see presses on the buttons too, so a plain click also starts a zero-size
        /// drag.
        /// </summary>
        private void SamplePanelsContainer_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                _isDragging = true;
                _startPoint = e.GetPosition(MainGrid);
                SelectionRectangle.Visibility = Visibility.Visible;
                // 设置初始位置
                Canvas.SetLeft(SelectionRectangle, _startPoint.X);
                Canvas.SetTop(SelectionRectangle, _startPoint.Y);
                SelectionRectangle.Width = 0;
                SelectionRectangle.Height = 0;
            }
        }

        /// <summary>
        /// Only flags a redraw; the actual redraw happens on the next timer tick.
        /// </summary>
        private void SamplePanelsContainer_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (_isDragging)
            {
                _needsUpdateSelection = true;
                // 启动节流定时器(如果尚未启动)
                if (!_mouseMoveThrottleTimer.IsEnabled)
                {
                    _mouseMoveThrottleTimer.Start();
                }
            }
        }

        /// <summary>
        /// Ends the drag. It stops the timer and redraws once so the rectangle matches the release
        /// point. It then handles the cells it covers, and clears the highlight only after any
        /// dialogs from HandleSelection have closed.
        /// </summary>
        private void SamplePanelsContainer_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (_isDragging)
            {
                _isDragging = false;

                // 停止节流定时器
                _mouseMoveThrottleTimer.Stop();

                SelectionRectangle.Visibility = Visibility.Collapsed;

                // 最后更新一次选择状态
                UpdateSelectionVisual();
                var selectedCells = CollectSelectedCells();
                if (selectedCells.Count() > 0)
                {
                    HandleSelection(selectedCells);
                }

                // 清除所有测试位置的样式
                foreach (var panelCell in this._samplePanels)
                {
                    panelCell.ButtonSelected = false;
                }
            }
        }


    }
}
