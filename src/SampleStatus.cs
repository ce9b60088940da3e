namespace MassLynxSampleMonitor;

/// <summary>
/// 样品仓位状态。The order matters: IsStatusCompatible compares with &gt;=, and Available is the
/// default value, so a default SampleCellInfo is Available and sample.json omits it.
/// </summary>
public enum SampleStatus
{
    Available,
    Queued,
    Locked
}
