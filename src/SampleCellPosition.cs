/*
 * Immutable value identifying a cell by panel, row and column. Equality and hashing compare all
 * three fields, so it can serve as a dictionary or set key.
 */
namespace MassLynxSampleMonitor;

public readonly struct SampleCellPosition(int panel, int row, int column)
{
    public readonly int panel = panel;
    public readonly int row = row;
    public readonly int column = column;
    
    /// <summary>
    /// Order matters: (1,2,3) differs from (1,3,2).
    /// </summary>
    public bool Equals(SampleCellPosition other) => panel == other.panel && row == other.row && column == other.column;
    public override bool Equals(object? obj) => obj is SampleCellPosition other && Equals(other);
    public override int GetHashCode() => (panel, row, column).GetHashCode();
    public static bool operator ==(SampleCellPosition left, SampleCellPosition right) => left.Equals(right);
    public static bool operator !=(SampleCellPosition left, SampleCellPosition right) => !left.Equals(right);
}
