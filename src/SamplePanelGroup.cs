/*
 * Holds a three-dimensional array of sample cells indexed by panel, row and column, builds each
 * cell's button with its Grid position and event wiring, and relays the buttons' mouse events
 * through its own events. When any cell reports an SPL change, it regroups all cells by locked
 * SPL, ranks the groups, numbers their buttons and raises OnSamplePanelSPLUpdated once per group.
 * Callers build the group, place the buttons with AttachToGrid, and dispose it to unhook handlers
 * and dispose every cell. Enumeration walks the array panel by panel, then row by row, then column
 * by column, the same flat order the list constructor reads infos in and SerializeInfo writes
 * them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using System.Windows.Controls;

namespace MassLynxSampleMonitor
{
    /// <summary>
    /// 样品板对象组
    /// </summary>
    public class SamplePanelGroup : IDisposable, IEnumerable<SampleCell>
    {
        /// <summary>
        /// 样品板对象组
        /// </summary>
        [JsonInclude]
        private readonly SampleCell[,,] _samplePanels;

        /// <summary>
        /// Lets Dispose(bool) run its cleanup once; later calls return at once.
        /// </summary>
        private bool _disposed = false;

        /// <summary>
        /// 获取板子总数
        /// </summary>
        public int PanelCount { get => _samplePanels.GetLength(0); }

        /// <summary>
        /// 获取行数
        /// </summary>
        public int RowCount { get => _samplePanels.GetLength(1); }

        /// <summary>
        /// 获取列数
        /// </summary>
        public int ColumnCount { get => _samplePanels.GetLength(2); }

        public event System.Windows.Input.MouseEventHandler OnSampleCellButtonMouseEnter;

        public event System.Windows.Input.MouseEventHandler OnSampleCellButtonMouseLeave;

        public event System.Windows.RoutedEventHandler OnSampleCellButtonMouseClick;

        /// <summary>
        /// Projects each cell, in enumeration order, to its status, expire time and locked SPL;
        /// because the flat-list constructor reads infos in that same order, this output can
        /// rebuild a group of equal size.
        /// </summary>
        public IEnumerable<SampleCellInfo> SerializeInfo => from s in this select new SampleCellInfo(s.OccupyStatus, s.ExpireTime, s.LockedSPL);

        /// <summary>
        /// SPL 有更新时将激发此事件
        /// </summary>
        public event EventHandler<SampleCellSPLEventArgs> OnSamplePanelSPLUpdated;

        /// <summary>
        /// SPL 发生更新的事件
        /// </summary>
        public class SampleCellSPLEventArgs : EventArgs
        {
            /// <summary>
            /// SPL 序列号
            /// </summary>
            public string SPL { get; private set; }

            /// <summary>
            /// 组合内索引
            /// </summary>
            public int Index { get; private set; }

            /// <summary>
            /// 被选择的组合
            /// </summary>
            public IEnumerable<SampleCell> Cells { get; private set; }

            /// <summary>
            /// 构造函数
            /// </summary>
            public SampleCellSPLEventArgs(int index, IGrouping<string, SampleCell> group)
            {
                // Index is the 1-based rank that is also written onto the group's buttons, and
                // Cells is the grouping itself.
                Index = index;
                SPL = group.Key;
                Cells = group;
            }

            public SampleCellSPLEventArgs()
            {
                // This form, with Index -1 and null SPL and Cells, is raised when no cell holds a
                // non-empty SPL.
                Index = -1;
                SPL = null;
                Cells = null;
            }
        }

        /// <summary>
        /// 索引器方便外部调用
        /// </summary>
        public SampleCell this[int panel, int row, int column] => _samplePanels[panel - 1, row - 1, column - 1];

        /// <summary>
        /// Both indexers take 1-based coordinates and subtract 1, so a 0 or a value above the count
        /// throws IndexOutOfRangeException from the array.
        /// </summary>
        public SampleCell this[SampleCellPosition position] => _samplePanels[position.panel - 1, position.row - 1, position.column - 1];

        /// <summary>
        /// 把实例挂载到 Grid 控件，参数指定的集合中
        /// </summary>
        /// <param name="grids"> 指定的 Grid 控件数组 </param>
        public void AttachToGrid(params Grid[] grids)
        {
            foreach (var cell in this)
            {
                // Grids are matched by position, panel n going into grids[n - 1]; panels beyond
                // the number of grids passed are skipped instead of throwing.
                if (cell != null && cell.SampleButton != null && grids.Length >= cell.Panel)
                {
                    grids[cell.Panel - 1].Children.Add(cell.SampleButton);
                }
            }
        }

        /// <summary>
        /// 构造一个样品板对应的按钮和实例，包括初始化委托
        /// </summary>
        private SampleCell ConstructSampleCell(int panel, int row, int col, SampleCellInfo? sampleCellInfo = null)
        {
            // A null info becomes default(SampleCellInfo); the button's Grid row and column are
            // set to the 1-based row and column values.
            var sampleCell = new SampleCell(panel, row, col, sampleCellInfo ?? default);
            Grid.SetRow(sampleCell.SampleButton, row);
            Grid.SetColumn(sampleCell.SampleButton, col);

            // Every handler attached here is detached in Dispose(bool), so any new subscription
            // added here needs a matching removal there.
            sampleCell.SampleButton.MouseEnter += CellButton_MouseEnter;
            sampleCell.SampleButton.MouseLeave += CellButton_MouseLeave;
            sampleCell.SampleButton.Click += CellButton_Click;
            sampleCell.OnCellSPLChanged += Cell_OnCellSPLChanged;

            return sampleCell;
        }

        /// <summary>
        /// 构造样品板，并初始化为默认状态
        /// </summary>
        public SamplePanelGroup(int panelCount, int rowCount, int columnCount, IEnumerable<SampleCellInfo> sampleCellInfos)
        {
            // globalIndex counts cells in panel, row, column order and picks the matching entry of
            // the flat list; with 2 panels of 8 rows by 12 columns, panel 2 row 1 column 1 reads
            // entry 1 × 96 = 96.
            var globalIndex = 0;
            _samplePanels = new SampleCell[panelCount, rowCount, columnCount];
            if (sampleCellInfos is null)
            {
                // 确保不会遍历到 null
                sampleCellInfos = Array.Empty<SampleCellInfo>();
            }

            // Materialized once so the per-cell lookup is by index; cells past the end of the list
            // get default info and extra entries are ignored.
            var cellInfos = sampleCellInfos.ToArray();
            for (var p = 0; p < panelCount; p++)
            {
                for (var r = 0; r < rowCount; r++)
                {
                    for (var c = 0; c < columnCount; c++)
                    {
                        var info = globalIndex >= cellInfos.Length ? default : cellInfos[globalIndex];
                        var cell = ConstructSampleCell(
                            panel: p + 1,
                            row: r + 1,
                            col: c + 1,
                            sampleCellInfo: info
                        );

                        globalIndex++;

                        _samplePanels[p, r, c] = cell;

                    }
                }
            }
        }

        /// <summary>
        /// 构造样品板，并初始化为默认状态
        /// </summary>
        public SamplePanelGroup(SampleCellInfo[,,] sampleCellInfoMatrix)
        {
            // Sizes come from the matrix itself, and each cell takes the info at its own position,
            // so no flat index is needed.
            var panelCount = sampleCellInfoMatrix.GetLength(0);
            var rowCount = sampleCellInfoMatrix.GetLength(1);
            var columnCount = sampleCellInfoMatrix.GetLength(2);

            _samplePanels = new SampleCell[panelCount, rowCount, columnCount];

            for (var p = 0; p < panelCount; p++)
            {
                for (var r = 0; r < rowCount; r++)
                {
                    for (var c = 0; c < columnCount; c++)
                    {
                        var cell = ConstructSampleCell(
                            panel: p + 1,
                            row: r + 1,
                            col: c + 1,
                            sampleCellInfo: sampleCellInfoMatrix[p, r, c]
                        );

                        _samplePanels[p, r, c] = cell;
                    }
                }
            }
        }

        /// <summary>
        /// 构造样品板，并初始化为默认状态
        /// </summary>
        public SamplePanelGroup(int panelCount, int rowCount, int columnCount) : this(panelCount, rowCount, columnCount, null) { }

        /// <summary>
        /// 实例中指定的 CellsStatus 更新的时候可以以此来刷新 UI ，插入 Pre 和 Post 进行包装
        /// </summary>
        public void UpdateInfoWithSPLAndStateChange(Action preAction = null, Action postAction = null)
        {
            // Runs the same regrouping a cell change triggers, with optional callbacks just before
            // and after it.
            preAction?.Invoke();
            Cell_OnCellSPLChanged(this, new EventArgs());
            postAction?.Invoke();
        }

        /// <summary>
        /// 清空板子
        /// </summary>
        public void ResetAllCells()
        {
            // Resets each cell in place; this method does not itself rerun the SPL grouping.
            foreach (var cell in _samplePanels)
            {
                cell?.ResetCell();
            }
        }

        /// <summary>
        /// 状态更新的事件处理
        /// </summary>
        private void Cell_OnCellSPLChanged(object sender, EventArgs e)
        {
            // Cells with a null or empty LockedSPL are dropped, and groups are ranked by how many
            // of their cells are Queued or Locked, most first; OrderByDescending is stable, so
            // ties keep the order in which each SPL is first met. If SPL A has 3 queued cells and
            // SPL B has 5 locked cells, B gets index 1 and A gets index 2.
            var groups = (from c in this
                          group c by c.LockedSPL into s
                          where !string.IsNullOrEmpty(s.Key)
                          orderby s.Count(x => x.OccupyStatus == SampleStatus.Queued || x.OccupyStatus == SampleStatus.Locked)
                          descending
                          select s).ToArray();

            if (groups.Length == 0)
            {
                // With no SPL left, one event with Index -1 is raised and no button content is
                // changed.
                OnSamplePanelSPLUpdated?.Invoke(this, new SampleCellSPLEventArgs());
                return;
            }

            for (var i = 0; i < groups.Length; i++)
            {
                var splGroup = groups[i];

                // The event for a group is raised before that group's buttons are relabelled, so
                // handlers still see the previous button text.
                var index = i + 1;
                OnSamplePanelSPLUpdated?.Invoke(this, new SampleCellSPLEventArgs(index, splGroup));

                foreach (var cell in splGroup)
                {
                    cell.SampleButton.Content = index.ToString();
                    // Style refresh depends on the static SampleCell.EnableAutoStateStyleUpdate
                    // flag, shared by all cells.
                    if (SampleCell.EnableAutoStateStyleUpdate)
                    {
                        cell.UpdateStyleByStatus();
                    }
                }
            }
        }

        /// <summary>
        /// 鼠标进入按钮事件
        /// </summary>
        private void CellButton_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // Relays with the original sender, so subscribers receive the button rather than this
            // group.
            OnSampleCellButtonMouseEnter?.Invoke(sender, e);
        }

        /// <summary>
        /// 鼠标移开按钮事件
        /// </summary>
        private void CellButton_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // Same relay as mouse enter, passing the button as sender.
            OnSampleCellButtonMouseLeave?.Invoke(sender, e);
        }

        /// <summary>
        /// 鼠标单击按钮事件
        /// </summary>
        private void CellButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Exposed as a RoutedEventHandler because Button.Click is a routed event.
            OnSampleCellButtonMouseClick?.Invoke(sender, e);
        }

        /// <summary>
        /// 实现 IDisposable 接口，释放资源
        /// </summary>
        public void Dispose()
        {
            // Managed cleanup is done here, so the finalizer no longer needs to run.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// 释放资源的实现
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }

            // Handlers and cells are only touched when called from Dispose(); from the finalizer
            // other objects may already be finalized, so only the flag is set.
            if (disposing)
            {
                if (_samplePanels is not null)
                {
                    foreach (var cell in _samplePanels)
                    {
                        if (cell != null)
                        {
                            if (cell.SampleButton != null)
                            {
                                // 解除事件处理
                                cell.SampleButton.MouseEnter -= CellButton_MouseEnter;
                                cell.SampleButton.MouseLeave -= CellButton_MouseLeave;
                                cell.SampleButton.Click -= CellButton_Click;
                                // Removal must mirror the subscriptions made in
                                // ConstructSampleCell so the buttons no longer keep this group
                                // reachable through their handlers.
                                cell.OnCellSPLChanged -= Cell_OnCellSPLChanged;
                            }

                            // 释放单个样品单元的资源
                            cell.Dispose();
                        }
                    }
                }
            }

            _disposed = true;
        }

        /// <summary>
        /// 析构函数，确保资源被释放
        /// </summary>
        ~SamplePanelGroup()
        {
            // Finalizer path skips managed cleanup by passing false.
            Dispose(false);
        }

        /// <summary>
        /// Cast over a multidimensional array yields elements with the last index changing fastest,
        /// giving the panel, row, column order used throughout.
        /// </summary>
        public IEnumerator<SampleCell> GetEnumerator() { return _samplePanels.Cast<SampleCell>().GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}
