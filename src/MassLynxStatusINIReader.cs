using System.IO;
using System.Threading;

namespace MassLynxSampleMonitor;

/// <summary>
/// 进样队列监控：reads the acquisition software's status.ini. Each numbered entry of [Queue] is
/// "&lt;sample list&gt;,&lt;first sample&gt;,&lt;last sample&gt;" with 1-based sample rows; any other
/// entry (such as "1=No queue"), section or key is skipped.
/// </summary>
public class MassLynxStatusINIReader : IDisposable
{
    public delegate void StatusUpdatedHandler(IEnumerable<KeyValuePair<string, IEnumerable<KeyValuePair<int, SampleCellPosition?>>>> newStatus, bool shouldUpdateQueue);

    /// <summary>
    /// Raised on every timer tick; shouldUpdateQueue is false when status.ini could not be read.
    /// </summary>
    public event StatusUpdatedHandler? OnStatusUpdated;

    /// <summary>
    /// 最后一次成功读取状态文件的时间
    /// </summary>
    public DateTime? LastUpdateTime { get; private set; }

    private readonly string _statusIniPath;
    private Dictionary<string, SortedSet<int>> _queue = [];
    private Timer? _timer;

    public MassLynxStatusINIReader()
    {
        _statusIniPath = ConfigSettings.CurrentSettings.StatusIniPath;
    }

    /// <summary>
    /// Reads status.ini once. A missing or locked file keeps the previous queue and
    /// LastUpdateTime and returns false.
    /// </summary>
    public bool UpdateStatus()
    {
        string[] lines;
        try
        {
            lines = File.ReadAllLines(_statusIniPath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false;
        }

        var queue = new Dictionary<string, SortedSet<int>>();
        var inQueue = false;
        foreach (var raw in lines)
        {
            var line = raw.Trim();
            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                inQueue = line[1..^1].Trim().Equals("Queue", StringComparison.OrdinalIgnoreCase);
                continue;
            }
            var separator = line.IndexOf('=');
            if (!inQueue || separator < 0 || !int.TryParse(line[..separator], out _))
                continue;
            var parts = line[(separator + 1)..].Split(',');
            if (parts.Length != 3 || string.IsNullOrWhiteSpace(parts[0]) ||
                !int.TryParse(parts[1], out var first) || !int.TryParse(parts[2], out var last) || last < first)
                continue;
            var splName = parts[0].Trim();
            if (!queue.TryGetValue(splName, out var rows))
                queue[splName] = rows = [];
            rows.UnionWith(Enumerable.Range(first, last - first + 1));
        }

        _queue = queue;
        LastUpdateTime = DateTime.Now;
        return true;
    }

    /// <summary>
    /// Each queued sample list with the positions of its sample rows, read from its .SPL file.
    /// </summary>
    public IEnumerable<KeyValuePair<string, IEnumerable<KeyValuePair<int, SampleCellPosition?>>>> GetStatusQueueInfo()
    {
        var result = new List<KeyValuePair<string, IEnumerable<KeyValuePair<int, SampleCellPosition?>>>>();
        foreach (var (splName, rows) in _queue)
        {
            using var reader = new SPLReader(splName);
            result.Add(new(splName, reader.GetSampleLocations([.. rows])));
        }
        return result;
    }

    /// <summary>
    /// Starts reading status.ini every UpdateInterval seconds on a pool thread.
    /// </summary>
    public void InitializeStatusMonitor()
    {
        var period = ConfigSettings.CurrentSettings.UpdatePeriodTimeSpan;
        _timer = new Timer(OnTimerTick, null, period, period);
    }

    private void OnTimerTick(object? state)
    {
        try
        {
            var updated = UpdateStatus();
            OnStatusUpdated?.Invoke(updated ? GetStatusQueueInfo() : [], updated);
        }
        catch (Exception ex)
        {
            App.LogError($"更新队列状态失败：{ex.Message}", ex);
        }
    }

    public void Dispose()
    {
        _timer?.Dispose();
        _timer = null;
    }
}
