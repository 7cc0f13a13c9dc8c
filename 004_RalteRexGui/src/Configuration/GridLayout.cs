using System;
using System.Collections.Generic;
using System.Linq;

namespace RalteRex.Gui.Configuration;

/// <summary>
/// Row and Column are the top-left cell; spans default to a single cell.
/// </summary>
public record GridTile(int Row, int Column, int RowSpan = 1, int ColumnSpan = 1);

public record GridLayout(string? Id, string Name, int Rows, int Cols, IReadOnlyList<GridTile> Tiles)
{
    /// <summary>
    /// A uniform layout needs no tile spans; cameras map onto cells row-major.
    /// </summary>
    public bool IsUniform => Id == null;
}

/// <summary>
/// Preset grid layouts. Every layout is fully specified by its tile list — cells not
/// covered by a large tile are filled with 1x1 tiles — so both editing and rendering
/// can treat any layout uniformly.
/// </summary>
public static class GridLayouts
{
    public static GridLayout Uniform(int rows, int cols) =>
        Build(null, $"{rows} x {cols}", rows, cols);

    /// <summary>
    /// A null or unknown id matches no preset, because every preset id is non-null, so the uniform
    /// grid is returned.
    /// </summary>
    public static GridLayout Get(string? layoutId, int rows, int cols) =>
        Presets.FirstOrDefault(p => p.Id == layoutId) ?? Uniform(rows, cols);

    public static GridLayout Get(CameraSetConfig config) =>
        Get(config.Layout, config.Rows, config.Cols);

    /// <summary>Builds a grid, throwing if any large tile sticks out of it.</summary>
    private static GridLayout Build(string? id, string name, int rows, int cols, params GridTile[] largeTiles)
    {
        // Marks cells covered by large tiles so the fill pass below skips them.
        var occupied = new bool[rows, cols];
        var tiles = new List<GridTile>();

        foreach (var tile in largeTiles)
        {
            // Only the bottom and right edges are checked; a 3-row tile starting at row 1 in a
            // 3-row grid fails because 1 + 3 > 3.
            if (tile.Row + tile.RowSpan > rows || tile.Column + tile.ColumnSpan > cols)
            {
                throw new ArgumentException($"Tile {tile} does not fit layout {id} ({rows}x{cols}).");
            }
            for (var r = tile.Row; r < tile.Row + tile.RowSpan; r++)
            {
                for (var c = tile.Column; c < tile.Column + tile.ColumnSpan; c++)
                {
                    occupied[r, c] = true;
                }
            }
            // Large tiles come first in the list, then 1x1 tiles in row-major order, so list
            // position is stable for a given preset.
            tiles.Add(tile);
        }

        for (var r = 0; r < rows; r++)
        {
            for (var c = 0; c < cols; c++)
            {
                if (!occupied[r, c])
                {
                    tiles.Add(new GridTile(r, c));
                }
            }
        }

        return new GridLayout(id, name, rows, cols, tiles);
    }

    /// <summary>
    /// Built once on first use; a Build that throws here makes the whole GridLayouts type fail to
    /// initialize. Example: "1+5" is 3x3 with a 2x2 tile covering 4 cells, leaving 5 single tiles,
    /// 6 tiles in all.
    /// </summary>
    public static IReadOnlyList<GridLayout> Presets { get; } =
    [
        Build("2-side", "Side by side", 1, 2),
        Build("2-stack", "Stacked", 2, 1),
        Build("1+1", "1 + 1", 1, 3, new GridTile(0, 0, 1, 2)),
        Build("1+2", "1 + 2", 2, 3, new GridTile(0, 0, 2, 2)),
        Build("1+3", "1 + 3", 3, 4, new GridTile(0, 0, 3, 3)),
        Build("1+4", "1 + 4", 4, 4, new GridTile(0, 0, 3, 4)),
        Build("1+5", "1 + 5", 3, 3, new GridTile(0, 0, 2, 2)),
        Build("1+7", "1 + 7", 4, 4, new GridTile(0, 0, 3, 3)),
        Build("2+8", "2 + 8", 4, 4, new GridTile(0, 0, 2, 2), new GridTile(0, 2, 2, 2)),
        Build("1+12", "1 + 12", 4, 4, new GridTile(1, 1, 2, 2)),
        Build("1+15", "1 + 15", 5, 5, new GridTile(0, 0, 3, 3)),
    ];
}
