/*
 * Gives a track the three filter steps it needs: Initiate builds a state from a first box, Predict
 * carries mean and covariance one step ahead, and Update blends in a measured box. The state is
 * eight values, the four measured ones followed by their per-step velocities, with an 8 by 8
 * covariance that the caller keeps and passes back each time. Process and measurement noise are
 * diagonal, with deviations proportional to the box height, except for the aspect, which uses
 * small fixed values.
 */
namespace RalteRex.Common.Models.ObjectDetection.Tracking;

/// <summary>
/// Constant-velocity Kalman filter over the box state (x, y, aspect, height) and their velocities.
/// Measurements are (centre x, centre y, width / height, height); the noise scales with the height,
/// so the filter works the same in pixels or in normalised coordinates.
/// </summary>
internal sealed class KalmanFilter
{
    /// <summary>
    /// Dim is the measurement size; the state holds twice as many values.
    /// </summary>
    private const int Dim = 4;
    private const double StdWeightPosition = 1.0 / 20;
    private const double StdWeightVelocity = 1.0 / 160;

    public (double[] Mean, double[,] Covariance) Initiate( double[] measurement )
    {
        var mean = new double[2 * Dim];
        Array.Copy(measurement, mean, Dim);

        var h = measurement[3];
        // A new track starts with zero velocity and wider uncertainty, twice the position and ten
        // times the velocity noise of a step. Example: height 100 gives a position std of 10 and a
        // velocity std of 6.25.
        double[] std =
        [
            2 * StdWeightPosition * h, 2 * StdWeightPosition * h, 1e-2, 2 * StdWeightPosition * h,
            10 * StdWeightVelocity * h, 10 * StdWeightVelocity * h, 1e-5, 10 * StdWeightVelocity * h,
        ];
        return (mean, Diagonal(std));
    }

    public (double[] Mean, double[,] Covariance) Predict( double[] mean, double[,] covariance )
    {
        var h = mean[3];
        double[] std =
        [
            StdWeightPosition * h, StdWeightPosition * h, 1e-2, StdWeightPosition * h,
            StdWeightVelocity * h, StdWeightVelocity * h, 1e-5, StdWeightVelocity * h,
        ];

        // x' = F x with F = [I I; 0 I] (one step), P' = F P F^T + Q
        var predicted = (double[])mean.Clone();
        // Each measured value advances by its velocity, one step per call, as no time interval is
        // taken.
        for (var i = 0; i < Dim; i++)
            predicted[i] += mean[Dim + i];

        var n = 2 * Dim;
        var fp = new double[n, n];
        // fp = F P: each row above Dim adds the matching velocity row, and the velocity rows stay
        // as they are.
        for (var r = 0; r < n; r++)
        for (var c = 0; c < n; c++)
            fp[r, c] = covariance[r, c] + (r < Dim ? covariance[r + Dim, c] : 0);

        var cov = new double[n, n];
        var q = Diagonal(std);
        // cov = fp F^T + Q: each column above Dim adds the matching velocity column of fp.
        for (var r = 0; r < n; r++)
        for (var c = 0; c < n; c++)
            cov[r, c] = fp[r, c] + (c < Dim ? fp[r, c + Dim] : 0) + q[r, c];

        return (predicted, cov);
    }

    public (double[] Mean, double[,] Covariance) Update( double[] mean, double[,] covariance, double[] measurement )
    {
        var h = mean[3];
        double[] std = [ StdWeightPosition * h, StdWeightPosition * h, 1e-1, StdWeightPosition * h ];

        // Projection to measurement space: H = [I 0], S = H P H^T + R
        var s = new double[Dim, Dim];
        // S is the top-left 4 by 4 block of P plus the squared measurement noise on its diagonal.
        for (var r = 0; r < Dim; r++)
        for (var c = 0; c < Dim; c++)
            s[r, c] = covariance[r, c] + (r == c ? std[r] * std[r] : 0);

        var sInv = Invert(s);
        var n = 2 * Dim;

        // K = P H^T S^-1 (n x Dim)
        var gain = new double[n, Dim];
        // Only the first Dim columns of P enter the gain, as H picks out the measured values.
        for (var r = 0; r < n; r++)
        for (var c = 0; c < Dim; c++)
        {
            double sum = 0;
            for (var k = 0; k < Dim; k++)
                sum += covariance[r, k] * sInv[k, c];
            gain[r, c] = sum;
        }

        var updated = (double[])mean.Clone();
        // The innovation, measurement minus predicted mean, moves every state value by its gain,
        // so velocities are corrected too.
        for (var r = 0; r < n; r++)
        for (var k = 0; k < Dim; k++)
            updated[r] += gain[r, k] * (measurement[k] - mean[k]);

        // P' = P - K H P
        var cov = new double[n, n];
        for (var r = 0; r < n; r++)
        for (var c = 0; c < n; c++)
        {
            double sum = 0;
            for (var k = 0; k < Dim; k++)
                sum += gain[r, k] * covariance[k, c];
            cov[r, c] = covariance[r, c] - sum;
        }

        return (updated, cov);
    }

    private static double[,] Diagonal( double[] std )
    {
        var m = new double[std.Length, std.Length];
        for (var i = 0; i < std.Length; i++)
            m[i, i] = std[i] * std[i];
        return m;
    }

    /// <summary>Gauss-Jordan inverse with partial pivoting of the small innovation covariance.</summary>
    private static double[,] Invert( double[,] matrix )
    {
        var n = matrix.GetLength(0);
        var a = (double[,])matrix.Clone();
        var inv = new double[n, n];
        for (var i = 0; i < n; i++)
            inv[i, i] = 1;

        // Each column takes the row of largest magnitude as pivot, swaps it into place in both
        // matrices, scales it to 1 and clears the column in every other row; at the end inv holds
        // the inverse.
        for (var col = 0; col < n; col++)
        {
            var pivot = col;
            for (var r = col + 1; r < n; r++)
                if (Math.Abs(a[r, col]) > Math.Abs(a[pivot, col]))
                    pivot = r;

            if (pivot != col)
                for (var c = 0; c < n; c++)
                {
                    (a[col, c], a[pivot, c]) = (a[pivot, c], a[col, c]);
                    (inv[col, c], inv[pivot, c]) = (inv[pivot, c], inv[col, c]);
                }

            var div = a[col, col];
            for (var c = 0; c < n; c++)
            {
                a[col, c] /= div;
                inv[col, c] /= div;
            }

            for (var r = 0; r < n; r++)
            {
                if (r == col) continue;
                var factor = a[r, col];
                if (factor == 0) continue;
                for (var c = 0; c < n; c++)
                {
                    a[r, c] -= factor * a[col, c];
                    inv[r, c] -= factor * inv[col, c];
                }
            }
        }

        return inv;
    }
}
