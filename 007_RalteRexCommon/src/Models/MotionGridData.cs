namespace RalteRex.Common.Models;

/// <summary>
/// Motion intensity per grid cell (0..1), indexed [column, row].
/// </summary>
public class MotionGridData(int columns, int rows)
{
    private readonly float[] _cells = new float[columns * rows];

    public int Columns { get; } = columns;
    public int Rows { get; } = rows;

    public float this[int column, int row]
    {
        get => _cells[row * Columns + column];
        set => _cells[row * Columns + column] = value;
    }
}
