/*
 * Holds one named row with two display strings, compared by value.
 */
namespace RalteRex.Gui.Training.ViewModels;

public sealed record MetricRow(string Name, string A, string B);
