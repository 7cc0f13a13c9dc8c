namespace RalteRex.Gui.Training.Runs;

/// <summary>
/// Batch plan for a training run: per-step batch, the
/// gradient-accumulation factor, an optional CUDA
/// memory-fraction cap and a single-line human-readable
/// explanation of why this plan was picked.
/// </summary>
/// <param name="BatchSize">Per-step batch the trainer should
/// use.</param>
/// <param name="GradAccumSteps">Gradient-accumulation steps
/// the trainer should use to reach its
/// <b>effective</b> batch size (<see cref="BatchSize"/>
/// × <c>GradAccumSteps</c>).</param>
/// <param name="MemoryFraction">Optional CUDA-allocator
/// fraction the trainer should install as a soft cap. Null
/// = no cap; the runtime's default policy applies.</param>
/// <param name="Explanation">Human-readable single-line
/// rationale for the plan.</param>
public sealed record BatchPlan(
    int BatchSize,
    int GradAccumSteps,
    double? MemoryFraction,
    string Explanation);
