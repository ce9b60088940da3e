using System;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace MassLynxSampleMonitor
{
    /// <summary>
    /// Holds one cell's lock state (owning SPL, optional expiry, occupancy status) as a value type
    /// that is serialized to JSON under short names. Because it is a struct, CheckLockExpired only
    /// changes the copy it is called on; SampleCell keeps it in a field so the changes stick.
    /// </summary>
    public struct SampleCellInfo : IJsonOnDeserialized
    {
        [JsonInclude, JsonPropertyName("spl"),
            JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string lockSpl;
        [JsonInclude, JsonPropertyName("expire"),
            JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public DateTime? expireTime;
        /// <summary>
        /// WhenWritingDefault leaves the status out when it equals the enum's zero value, so
        /// reading it back gives that same zero value.
        /// </summary>
        [JsonInclude, JsonPropertyName("status"),
            JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public SampleStatus occupyStatus ;
        public SampleCellInfo(SampleStatus status = SampleStatus.Available,
            DateTime? expire = null, string spl = null)
        {
            lockSpl = spl;
            expireTime = expire;
            occupyStatus = status;
        }

        public bool IsStatusCompatible(SampleCellInfo newCellInfo)
        {
            return IsStatusCompatible(newCellInfo.lockSpl, newCellInfo.occupyStatus);
        }

        /// <summary>
        /// Both forms compare against the request: true when either side has no SPL, otherwise the
        /// SPLs must match and the current status must be at least the requested one by the enum's
        /// underlying order.
        /// </summary>
        public bool IsStatusCompatible(string new_spl, SampleStatus new_status)
        {
            // Runs first so an expired lock has already dropped to Available before the
            // comparison.
            CheckLockExpired();
            if (new_spl == null || lockSpl == null)
            {//请求了或样品仓位没有锁定的SPL
                return true;
            }
            //请求的状态不高于当前仓位状态。
            return  lockSpl == new_spl && occupyStatus >= new_status;
        }
        //检测锁定是否过期
        public bool CheckLockExpired()
        {
            if(expireTime == null)
            {
                return false;
            }
            // Uses local time. Expiry resets status and expiry only; lockSpl stays as it was.
            if(DateTime.Now >= expireTime)
            {
                occupyStatus = SampleStatus.Available;
                expireTime = null;
                return true;
            }
            return false;
        }

        /// <summary>
        /// System.Text.Json calls this after reading an object, so locks that expired while stored
        /// come back Available.
        /// </summary>
        public void OnDeserialized()
        {
            //反序列化完成后检查过期时间
            CheckLockExpired();
        }
    }
    /// <summary>
    /// Couples a SampleCellInfo with the WPF Button that shows it. Status setters recolour the
    /// button and SPL setters raise OnCellSPLChanged, each gated by a static flag.
    /// </summary>
    public class SampleCell : IDisposable
    {
        private readonly SampleCellPosition position;
        public int Panel => position.panel;
        public int Row => position.row;
        public int Column => position.column;
        public const double DefaultOpacity = 0.3;//非高亮样品窗的控件不透明度

        private SampleCellInfo cellInfo;
        public string LockedSPL
        {
            get => cellInfo.lockSpl;
            set
            {
                // The event fires only on a real change and only while
                // EnableAutoSPLContentStringUpdate is on.
                var changed = cellInfo.lockSpl != value;
                cellInfo.lockSpl = value;
                if (changed && EnableAutoSPLContentStringUpdate)
                {
                    OnCellSPLChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }
        public SampleStatus OccupyStatus
        {
            get => cellInfo.occupyStatus;
            set
            {
                // Recolours on every assignment, even when the value is the same.
                cellInfo.occupyStatus = value;
                if (EnableAutoStateStyleUpdate)
                {
                    UpdateStyleByStatus();
                }
            }
        }
        public DateTime? ExpireTime
        {
            get => cellInfo.expireTime;
            set
            {
                // Changing the expiry raises no event and does not restyle.
                cellInfo.expireTime = value;
            }
        }
        /// <summary>
        /// default gives a zero-filled info: null SPL, no expiry and the enum's zero status, not
        /// the constructor's parameter defaults.
        /// </summary>
        public SampleCell(int panel, int row, int column) : this(panel, row, column, default) { }
        public SampleCell(int panel, int row, int column, SampleCellInfo cellInfo)
        {
            position = new SampleCellPosition(panel, row, column);
            this.cellInfo = cellInfo;
            // Tag points back to this cell so code handling the button can reach it.
            this._sampleButton = new Button { Tag = this , Opacity = DefaultOpacity};
            UpdateStyleByStatus();
        }
        /// <summary>
        /// Clears every field and raises the SPL event without checking for change. It does not
        /// call UpdateStyleByStatus, so the button keeps its old colour.
        /// </summary>
        public void ResetCell()
        {
            cellInfo = default;
            if (EnableAutoSPLContentStringUpdate)
            {
                OnCellSPLChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        /// <summary>
        /// Builds a tab-separated row: location, SPL, status and then the expiry time followed by
        /// the release marker. An empty SPL writes a tab in its place.
        /// </summary>
        public string CellString
        {
            get
            {
                StringBuilder sb = new StringBuilder();
                sb.Append(ToString());
                sb.Append("\t");
                sb.Append(string.IsNullOrEmpty(LockedSPL) ? "\t":LockedSPL);
                sb.Append("\t");
                sb.Append(StatusString);
                sb.Append("\t");
                if (ExpireTime != null)
                {
                    sb.Append(((DateTime)ExpireTime).ToString("yyyy-MM-dd HH:mm:ss"));
                    sb.Append("释放");
                }
                return sb.ToString();
            }
        }
        /// <summary>
        /// Maps the button's top-left corner into the ancestor's coordinates and builds a rect from
        /// its actual size. TransformToAncestor throws if the button is not under that ancestor.
        /// </summary>
        public bool TestRectIntersects(Rect rect, System.Windows.Media.Visual ancestor)
        {
            if (_sampleButton == null) return false;
            var point = _sampleButton.TransformToAncestor(ancestor).Transform(new Point(0, 0));
            var buttonRect = new Rect(point.X, point.Y, _sampleButton.ActualWidth, _sampleButton.ActualHeight);
            return rect.IntersectsWith(buttonRect);
        }

        /// <summary>
        /// Accepts digits, one uppercase letter and digits, e.g. "1:A,2" gives panel 1, row 1,
        /// column 2, so rows are limited to A through Z.
        /// </summary>
        private static readonly Regex _locationRegex = new Regex(@"^(\d+):([A-Z]),(\d+)$", RegexOptions.Compiled);
        public static SampleCellPosition? ParseSampleLocation(string locationString)
        {
            //使用正则表达式匹配
            Match match = _locationRegex.Match(locationString);

            // A null string throws from Match, which is outside the try. The catch turns an
            // int.Parse overflow on very long digit runs into null.
            if (match.Success)
            {
                try
                {
                    // 解析用层数和表格：1:A,2 -> [1, 'A', 2]
                    return new SampleCellPosition(int.Parse(match.Groups[1].Value), match.Groups[2].Value[0] - 'A' + 1, int.Parse(match.Groups[3].Value));
                }catch(Exception) { return null; }
            }
            return null;
        }

        /// <summary>
        /// Looks up display text in application resources; FindResource throws if a key is missing.
        /// Unknown statuses show as Available.
        /// </summary>
        public string StatusString => 
            OccupyStatus switch {
                SampleStatus.Available => (string)Application.Current.FindResource("StatusAvailable"),
                SampleStatus.Queued => (string)Application.Current.FindResource("StatusQueued"),
                SampleStatus.Locked => (string)Application.Current.FindResource("StatusLocked"),
                _ => (string)Application.Current.FindResource("StatusAvailable")};
        
        private readonly Button _sampleButton;
        public Button SampleButton { get => _sampleButton;}

        /// <summary>
        /// Brushes come from application resources, and unknown statuses fall back to the Available
        /// brush.
        /// </summary>
        public static SolidColorBrush GetStatusColor(SampleStatus status)
        {
            return status switch {
                SampleStatus.Available => (SolidColorBrush)System.Windows.Application.Current.FindResource("AvailableBrush"),
                SampleStatus.Queued => (SolidColorBrush)Application.Current.FindResource("QueuedBrush"),
                SampleStatus.Locked => (SolidColorBrush)Application.Current.FindResource("LockedBrush"),
                _ => (SolidColorBrush)Application.Current.FindResource("AvailableBrush") };
        }

        public void UpdateStyleByStatus()
        {
            if (_sampleButton == null) return;
            // Off the UI thread, Invoke blocks the caller until the dispatcher has set the brush
            // at DataBind priority.
            if (_sampleButton.CheckAccess())
            {
                _sampleButton.Background = GetStatusColor(OccupyStatus);
            }
            else
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    _sampleButton.Background = GetStatusColor(OccupyStatus);
                }, DispatcherPriority.DataBind);
            }
        }

        /// <summary>
        /// Static, so they switch automatic restyling and SPL events on or off for every cell at
        /// once.
        /// </summary>
        public static bool EnableAutoStateStyleUpdate { get; set; } = true;
        public static bool EnableAutoSPLContentStringUpdate { get; set; } = true;

        public event EventHandler OnCellSPLChanged;

        /// <summary>
        /// 返回台件样品地址，表示，面:行,列
        /// </summary>
        public override string ToString()
        {
            // Reverses ParseSampleLocation: panel 2, row 3, column 5 gives "2:C,5".
            return $"{Panel}:{(char)('A' + Row - 1)},{Column}";
        }

        public void Dispose()
        {
        }
        [JsonIgnore]
        private bool _isButtonSelected = false;
        /// <summary>
        /// A selected cell is drawn fully opaque, and any other cell goes back to DefaultOpacity.
        /// </summary>
        public bool ButtonSelected { 
            get => _isButtonSelected;
            set
            {
                _isButtonSelected = value;
                if (value && _sampleButton != null)
                    _sampleButton.Opacity = 1;
                else
                    _sampleButton.Opacity = DefaultOpacity;
            }
        }
    }
}
