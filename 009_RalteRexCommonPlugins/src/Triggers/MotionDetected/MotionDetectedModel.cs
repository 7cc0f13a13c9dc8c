using RalteRex.Common;
using RalteRex.Common.Actions;
using RalteRex.Common.Configuration;
using RalteRex.Common.Models;
using NLog;
using System.Buffers;

namespace RalteRex.CommonPlugins.Triggers.MotionDetected
{
    internal class MotionDetectedModel : TriggerBaseModel
    {
        private static readonly ILogger _logger = LogManager.GetCurrentClassLogger();

        // Motion model buffers - WXVGA (160×120) for fast analysis regardless of camera resolution
        private float[]? _previousLab; // L*a*b* values
        private byte[]? _previousGray; // Grayscale values for luminance mode
        private int _previousWidth;
        private int _previousHeight;
        private MotionGridData? _motionGrid;
        private double _minMotionLevel = 0;
        private double _maxMotionLevel = 1;
        private double _currentMotionLevel;
        private DateTime? _lastMotionTime;

        // Reusable buffers to reduce GC pressure
        private float[]? _currentLabBuffer;
        private int _currentLabBufferSize;
        private byte[]? _currentGrayBuffer;
        private int _currentGrayBufferSize;
        private ExtractedFrameData? _reusableFrameData;
        private bool _isMotionDetected;
        private IVideoBranch? _videoFrameSource;

        // Configuration
        private int _gridColumns = 16;
        private int _gridRows = 12;
        private int _minimumActivationTime = 500;
        private string _selectedZone = string.Empty;
        private int _noiseFloor = 20;
        private readonly object _frameLock = new();
        private bool _usePerceptualMotion = true;
        private double _perceptualThreshold = 15;
        private int _maxFps = DefaultMaxFps;

        // Frame resolution for motion analysis - has significant impact on performance (4x faster at half width,
        // 10x faster at quarter). 160 keeps enough detail for perceptually uniform analysis while remaining snappy
        // on phone-class hardware. Downsampling is aspect-preserving (dimensions derived from WXGA aspect ratio).
        private const int MotionAnalysisWidth = 160;

        public const int DefaultMaxFps = 10;
        public const int MinMaxFps = 1;
        public const int MaxMaxFps = 30;

        // Request a dedicated video branch at the low-res analysis size so motion doesn't contend with Detection
        // for CPU. The rest of the pipeline keeps its full-resolution branch. Square to simplify the math.
        private static readonly System.Drawing.Size _motionDetectionFrameSize = new(MotionAnalysisWidth, MotionAnalysisWidth);

        public MotionDetectedModel(MotionDetectedConfig config, ICameraInterface cameraInterface) : base(cameraInterface)
        {
            MinMotionLevel = config.MinMotionLevel;
            MaxMotionLevel = config.MaxMotionLevel;
            InvertOutput = config.InvertOutput;
            GridColumns = config.GridColumns;
            GridRows = config.GridRows;
            // A null zone from config becomes empty, which means no zone filter is applied.
            SelectedZone = config.SelectedZone ?? string.Empty;
            _minimumActivationTime = config.MinimumActivationTime;
            _noiseFloor = config.NoiseFloor;
            _usePerceptualMotion = config.UsePerceptualMotion;
            _perceptualThreshold = config.PerceptualThreshold;
            MaxFps = config.MaxFps;
            Id = config.Id;
            _cameraInterface.ZonesUpdated += OnZonesUpdated;
        }

        private void OnZonesUpdated(object? sender, System.EventArgs e)
        {
            ZonesUpdated?.Invoke(this, System.EventArgs.Empty);
        }

        public override Task Load(CancellationToken token)
        {
            _motionGrid = new MotionGridData(_gridColumns, _gridRows);
            _cameraInterface.SetMotionGrid(Id, _motionGrid);
            // This is a square request. The branch's actual frame size is read from each frame, so
            // the mini-frame math follows whatever arrives.
            _videoFrameSource = _cameraInterface.RequestVideoBranch(Id, _motionDetectionFrameSize, "motion-detection", exclusive: false);
            if (_videoFrameSource != null)
            {
                // Apply the rate limit only after the branch exists. The MaxFps setter reapplies
                // it later.
                _videoFrameSource.MinFrameInterval = FrameIntervalFor(_maxFps);
                _videoFrameSource.FrameReceived += OnVideoBranchFrameReceived;
            }
            return Task.CompletedTask;
        }

        public override async Task Unload()
        {
            // The grid is detached before the buffers are cleared. A frame already in
            // OnFrameReceived then sees a null grid and only re-seeds.
            _cameraInterface.SetMotionGrid(Id, null);
            _previousLab = null;
            _previousGray = null;
            _motionGrid = null;
            _currentLabBuffer = null;
            _currentGrayBuffer = null;
            // The extract buffer is disposed here but created lazily again if a late frame
            // arrives.
            _reusableFrameData?.Dispose();
            _reusableFrameData = null;
            if (_videoFrameSource != null)
            {
                _videoFrameSource.FrameReceived -= OnVideoBranchFrameReceived;
                await _videoFrameSource.DisposeAsync();
                _videoFrameSource = null;
            }
        }

        private void OnVideoBranchFrameReceived(object? sender, GstNewSampleArgs args)
        {
            var frame = args.Sample;
            OnFrameReceived(frame);
        }

        public double MinMotionLevel
        {
            get => _minMotionLevel;
            set => _minMotionLevel = Math.Clamp(value, 0.0, 1.0);
        }

        public double MaxMotionLevel
        {
            get => _maxMotionLevel;
            set => _maxMotionLevel = Math.Clamp(value, 0.0, 1.0);
        }

        public int GridColumns
        {
            get => _gridColumns;
            set
            {
                // Zero, negative or unchanged values are ignored. A real change rebuilds the grid
                // and drops the previous frames, so the next frame only re-seeds.
                if (_gridColumns != value && value > 0)
                {
                    _gridColumns = value;
                    ResetGrid();
                }
            }
        }

        public int GridRows
        {
            get => _gridRows;
            set
            {
                if (_gridRows != value && value > 0)
                {
                    _gridRows = value;
                    ResetGrid();
                }
            }
        }

        public double CurrentMotionLevel => _currentMotionLevel;

        public string SelectedZone
        {
            get => _selectedZone;
            set => _selectedZone = value;
        }

        public int MinimumActivationTime { get => _minimumActivationTime; set => _minimumActivationTime = value; }

        public int MaxFps
        {
            get => _maxFps;
            set
            {
                _maxFps = Math.Clamp(value, MinMaxFps, MaxMaxFps);
                if (_videoFrameSource != null) _videoFrameSource.MinFrameInterval = FrameIntervalFor(_maxFps);
            }
        }

        // Budget a small slack (0.9×) so small jitter in incoming frame timing can't cause the rate limiter
        // to deterministically skip every other frame at exactly the configured rate.
        private static TimeSpan FrameIntervalFor(int fps) => TimeSpan.FromMilliseconds(1000.0 / fps * 0.9);

        public int NoiseFloor
        {
            get => _noiseFloor;
            set => _noiseFloor = Math.Clamp(value, 1, 255);
        }
        public bool UsePerceptualMotion
        {
            get => _usePerceptualMotion;
            set => _usePerceptualMotion = value;
        }
        public double PerceptualThreshold
        {
            get => _perceptualThreshold;
            set => _perceptualThreshold = Math.Clamp(value, 0.5, 40.0);
        }

        public IReadOnlyList<string> Zones => _cameraInterface.Zones;

        // Activity centroid from render grid every per-cell cost would already be paying to compute. With no zone filter,
        // this is the camera-wide motion centroid; with a zone filter, motion outside the zone contributes zero (we
        // already zero those cells when filtering), so the centroid is the centroid of motion within the zone.
        //
        // Souce data is  `MotionGridData.Columns x Rows`, but if callers hand us something else via a future
        // override, normalise to whatever shape the grid actually is.
        public override IReadOnlyList<DetectedRegion> ActiveRegions
        {
            get
            {
                var grid = _motionGrid;
                // An empty list is returned while the trigger is off, even if the grid still holds
                // values from the last frame.
                if (grid == null || !_isMotionDetected || grid.Columns == 0 || grid.Rows == 0)
                    return System.Array.Empty<DetectedRegion>();

                // Per-cell weights below a small noise floor are treated as zero so faint jitter doesn't pull the
                // centroid toward whichever stray cell happens to be nonzero.
                const float weightFloor = 0.05f;

                double xSum = 0, ySum = 0, wSum = 0;
                for (var row = 0; row < grid.Rows; row++)
                {
                    for (var col = 0; col < grid.Columns; col++)
                    {
                        var w = grid[col, row];
                        // A cell must exceed 0.05 to count, which is the same cut-off used for
                        // active cells in OnFrameReceived. Zone-zeroed cells drop out here as
                        // well.
                        if (w <= weightFloor) continue;
                        // Cell-centre in normalised [0, 1] pixel coordinates. Centre not edge, so a single hot cell
                        // reports its true centre rather than its top-left corner.
                        xSum += (col + 0.5) / grid.Columns * w;
                        // Example on a 16×12 grid: a single hot cell at column 3, row 2 gives
                        // (3.5/16, 2.5/12) = (0.219, 0.208).
                        ySum += (row + 0.5) / grid.Rows * w;
                        wSum += w;
                    }
                }

                if (wSum <= 0)
                    return System.Array.Empty<DetectedRegion>();

                // Width/Height zero - motion has no inherent pixel extent; the centroid is the only meaningful point.
                return new[] { new DetectedRegion("Motion", (float)(xSum / wSum), (float)(ySum / wSum), 0f, 0f) };
            }
        }

        public event System.EventHandler? ZonesUpdated;

        public event EventHandler<double>? MotionLevelChanged;

        private void ResetGrid()
        {
            lock (_frameLock)
            {
                // Previous buffers are dropped under the frame lock so a frame in progress never
                // compares against a grid of the other shape.
                _previousLab = null;
                _previousGray = null;
                _motionGrid = new MotionGridData(_gridColumns, _gridRows);
                _cameraInterface.SetMotionGrid(Id, _motionGrid);
            }
        }

        /// <summary>
        /// Maintains an internal WXVGA (160×120) buffer that updates on every frame.
        /// Downsamples incoming frames to WXVGA for speed, then computes grid-based motion detection
        /// comparing each grid square across levels at that native WXVGA resolution.
        /// </summary>
        public override unsafe void OnFrameReceived(IVideoFrame frame)
        {
            base.OnFrameReceived(frame);

            // Only packed 3-byte RGB is handled. Other formats are ignored silently and never
            // change the motion level.
            if (frame.Format != "RGB")
            {
                return;
            }

            var size = frame.Size;
            var frameWidth = size.Width;
            var frameHeight = size.Height;

            if (frameWidth == 0 || frameHeight == 0)
                return;

            // Match the grid's aspect ratio: pick a (small) target width and scale height accordingly so each
            // grid cell samples a square region rather than being squashed horizontally or vertically. With both
            // axes downsampled by the same factor, the source aspect ratio is preserved end-to-end. The target
            // width is kept at 160 regardless of grid aspect - vertical grid resolution is bounded by what
            // fits inside that aspect (e.g. 16×12 at 4:3, 16×9 at 16:9).
            var halfStepX = System.Math.Max(1, frameWidth / MotionAnalysisWidth);
            // Divide-and-round-up so the last partial step still gets a sample. For 1920×1080 the
            // step is 1920/160 = 12, giving a 160×90 mini frame; for a 100-pixel-wide source the
            // step floors at 1, so the mini frame is the full source.
            var miniWidth = (frameWidth + halfStepX - 1) / halfStepX;
            var miniHeight = (frameHeight + halfStepX - 1) / halfStepX;

            if (_usePerceptualMotion)
            {
                // 3 channels (L*, a*, b*) per pixel.
                var miniPixelNeeded = miniWidth * miniHeight * 3;
                if (_currentLabBuffer == null || _currentLabBufferSize < miniPixelNeeded)
                {
                    _currentLabBuffer = new float[miniPixelNeeded];
                    _currentLabBufferSize = miniPixelNeeded;
                }

                var currentLab = _currentLabBuffer;

                if (_reusableFrameData == null)
                    _reusableFrameData = new ExtractedFrameData();

                var frameData = _reusableFrameData;
                // The same ExtractedFrameData is reused for every frame, so frames must not be
                // processed concurrently.
                if (!frame.ExtractFrame(frameData))
                    return;
                if (frameData.IsEmpty)
                    return;

                // Take for reading: PullExtractedFrame has populated Data, we just want to copy from it before the
                // return-to-pool fires.
                using (var dataLock = frameData.TakeForReading())
                {
                // Frame data is raw RGB buffer
                var rgbData = (byte*)frameData.Data;
                var sourceStride = frameWidth * 3; // RGB stride = width * 3 bytes

                // The layout is interleaved L*, a*, b* per mini pixel in row-major order. The
                // index math in the comparison loop, (y*miniWidth+x)*3, relies on this.
                var currentIndex = 0;
                for (var miniY = 0; miniY < miniHeight; miniY++)
                {
                    // Nearest-neighbour sampling: only the top-left pixel of each step×step block
                    // is read. With the rounded-up sizes, the last sample index is at most
                    // (miniHeight-1)*step, which stays below frameHeight.
                    var sourceY = miniY * halfStepX;
                    // The row offset is computed in long before the pointer add so sourceY *
                    // stride cannot overflow int on very large frames.
                    var rowData = (byte*)((nint)rgbData + (nint)((long)sourceY * sourceStride));
                    for (var miniX = 0; miniX < miniWidth; miniX++)
                    {
                        var sourceX = miniX * halfStepX;
                        var offset = sourceX * 3; // RGB offset = x * 3

                        var r = rowData[offset];
                        var g = rowData[offset + 1];
                        var b = rowData[offset + 2];

                        RgbToLab(r, g, b, out var L, out var a, out var bLab);
                        currentLab[currentIndex++] = L;
                        currentLab[currentIndex++] = a;
                        currentLab[currentIndex++] = bLab;
                    }
                }
                } // end using dataLock

                // Compare with the last-processed buffer under the frame lock
                lock (_frameLock)
                {
                // Width and height are checked as well as length, because a differently shaped
                // frame of the same or smaller pixel count would otherwise be compared index by
                // index against misaligned pixels.
                if (_previousLab == null || _previousLab.Length < miniPixelNeeded ||
                    _previousWidth != miniWidth || _previousHeight != miniHeight)
                {
                    // First frame or size changed - store and skip
                    if (_previousLab == null || _previousLab.Length < miniPixelNeeded)
                        _previousLab = new float[miniPixelNeeded];
                    // The first frame, or a frame after a shape change, only seeds the previous
                    // buffer. No motion level is reported until a second frame of the same shape
                    // arrives.
                    System.Buffer.BlockCopy(currentLab, 0, _previousLab, 0, miniPixelNeeded * sizeof(float));
                    _previousWidth = miniWidth;
                    _previousHeight = miniHeight;
                    return;
                }

                var grid = _motionGrid;
                // A grid swapped by ResetGrid, or one cleared by Unload, is skipped for this
                // frame. The previous buffer is still refreshed so the next comparison uses
                // adjacent frames.
                if (grid == null || grid.Columns != _gridColumns || grid.Rows != _gridRows)
                {
                    // Copy first so the next frame compares against the buffer we just downsampled, not the
                    // long-gone first frame, even if we've hit a transient grid resize.
                    System.Buffer.BlockCopy(currentLab, 0, _previousLab, 0, miniPixelNeeded * sizeof(float));
                    return;
                }

                // Compute grid-based motion detection directly at mini-frame resolution
                double totalMotion = 0;
                var cellCount = 0;
                var activeCellCount = 0;
                var threshold = _perceptualThreshold;
                var zone = string.IsNullOrEmpty(_selectedZone) ? null : _cameraInterface.GetZoneByName(_selectedZone);

                // Process each grid square at mini-frame native resolution
                for (var gridRow = 0; gridRow < grid.Rows; gridRow++)
                {
                    // Integer cell bounds: with 90 rows and 12 grid rows, cell edges fall at 0, 7,
                    // 15, 22, …, so cells differ by one pixel. Each pixel belongs to exactly one
                    // cell. If grid rows exceed mini rows, some cells are empty, and their
                    // pixelCount of 0 reports 0.
                    var startY = gridRow * miniHeight / grid.Rows;
                    var endY = (gridRow + 1) * miniHeight / grid.Rows;

                    for (var gridCol = 0; gridCol < grid.Columns; gridCol++)
                    {
                        var startX = gridCol * miniWidth / grid.Columns;
                        var endX = (gridCol + 1) * miniWidth / grid.Columns;

                        // Zone filtering: zero out cells wholly outside any polygon in the zone, skip pixel comparison.
                        if (zone != null)
                        {
                            // The zone test uses only the cell centre in normalised [0,1]
                            // coordinates. A cell whose centre is outside every polygon is zeroed
                            // even if the zone covers part of it.
                            var cellCenterX = (gridCol + 0.5) / grid.Columns;
                            var cellCenterY = (gridRow + 0.5) / grid.Rows;
                            if (!IsPointInZone(cellCenterX, cellCenterY, zone))
                            {
                                grid[gridCol, gridRow] = 0f;
                                continue;
                            }
                        }

                        // Single pass over pixels: compute both difference count and pixel count together
                        var diffCount = 0;
                        var pixelCount = 0;
                        for (var y = startY; y < endY; y++)
                        {
                            var rowOffsetBase = y * miniWidth;
                            for (var x = startX; x < endX; x++)
                            {
                                var bufferIndex = (rowOffsetBase + x) * 3;

                                var deltaL = currentLab[bufferIndex] - _previousLab[bufferIndex];
                                var deltaA = currentLab[bufferIndex + 1] - _previousLab[bufferIndex + 1];
                                var deltaB = currentLab[bufferIndex + 2] - _previousLab[bufferIndex + 2];

                                // Perceptual distance - below threshold the user can't tell pixels apart.
                                var distance = Math.Sqrt(deltaL * deltaL + deltaA * deltaA + deltaB * deltaB);

                                // The comparison uses strict greater-than, so a distance exactly
                                // at the threshold does not count as changed.
                                if (distance > threshold)
                                    diffCount++;
                                pixelCount++;
                            }
                        }

                        // This is the fraction of changed pixels in the cell, from 0 to 1. Empty
                        // cells report 0 instead of dividing by zero.
                        var normalized = pixelCount > 0 ? (float)diffCount / pixelCount : 0f;
                        grid[gridCol, gridRow] = normalized;
                        totalMotion += normalized;
                        // Cells zeroed by the zone filter skip this counter, so the motion level
                        // is a share of the in-zone cells only.
                        cellCount++;

                        // Only this 0.05 threshold counts toward the level; the per-cell fractions
                        // themselves affect only the grid and the centroid.
                        if (normalized > 0.05f)
                            activeCellCount++;
                    }
                }

                // Store current grid LAB as previous for next frame
                System.Buffer.BlockCopy(currentLab, 0, _previousLab, 0, miniPixelNeeded * sizeof(float));

                // Square root of the share of active cells. For example, 3 of 192 cells active is
                // 0.0156, whose root is 0.125; 48 of 192 is 0.25, whose root is 0.5. This lifts
                // small amounts of motion toward the middle of the range. With no cells counted,
                // the level is 0.
                var sqrtMotion = Math.Sqrt(cellCount > 0 ? (double)activeCellCount / cellCount : 0);

                _currentMotionLevel = sqrtMotion;
                // The handler runs while _frameLock is held, so it must not call back into
                // anything that takes that lock, such as GridColumns, GridRows or ResetGrid.
                MotionLevelChanged?.Invoke(this, sqrtMotion);

                // Both bounds are inclusive. A level outside [min, max] does not clear detection
                // here. Clearing happens only once MinimumActivationTime elapses in OnTick100Ms.
                // If min is greater than max, nothing ever fires.
                if (sqrtMotion >= _minMotionLevel && sqrtMotion <= _maxMotionLevel)
                {
                    _lastMotionTime = DateTime.Now;
                    _isMotionDetected = true;
                    Update();
                }
                } // end lock (_frameLock)
            }
            else
            {
                // ======== LUMINANCE MODE ========
                var miniPixelNeeded = miniWidth * miniHeight;
                if (_currentGrayBuffer == null || _currentGrayBufferSize < miniPixelNeeded)
                {
                    _currentGrayBuffer = new byte[miniPixelNeeded];
                    _currentGrayBufferSize = miniPixelNeeded;
                }

                var currentGray = _currentGrayBuffer;

                if (_reusableFrameData == null)
                    _reusableFrameData = new ExtractedFrameData();

                var frameData = _reusableFrameData;
                if (!frame.ExtractFrame(frameData))
                    return;
                if (frameData.IsEmpty)
                    return;

                // Take for reading: PullExtractedFrame has populated Data, we just want to copy from it before the
                // return-to-pool fires.
                using (var dataLock = frameData.TakeForReading())
                {
                    // Frame data is raw RGB buffer - downsample + convert to grayscale inline
                    var rgbData = (byte*)frameData.Data;
                    var sourceStride = frameWidth * 3; // RGB stride

                    var grayIndex = 0;
                    for (var miniY = 0; miniY < miniHeight; miniY++)
                    {
                        var sourceY = miniY * halfStepX;
                        var rowData = (byte*)((nint)rgbData + (nint)((long)sourceY * sourceStride));
                        for (var miniX = 0; miniX < miniWidth; miniX++)
                        {
                            var sourceX = miniX * halfStepX;
                            var offset = sourceX * 3;

                            var r = rowData[offset];
                            var g = rowData[offset + 1];
                            var b = rowData[offset + 2];
                            // Fast grayscale: (r*2 + g*2 + g + b) >> 3  ≈ (r*512 + g*512 + g*256 + b*256) / 2048
                            currentGray[grayIndex++] = (byte)((r + r + g + g + g + b) >> 3);
                        }
                    }
                } // end using dataLock

                // Auto-normalize: stretch viewport to full 0-255 range (removes global brightness component)
                byte minVal = 255, maxVal = 0;
                for (var i = 0; i < miniPixelNeeded; i++)
                {
                    var val = currentGray[i];
                    if (val < minVal) minVal = val;
                    if (val > maxVal) maxVal = val;
                }

                var range = maxVal - minVal;
                // The stretch maps minVal to 0 and maxVal to 255. For example, with min 40 and max
                // 140, a value of 90 becomes 50*255/100 = 127. Frames with a range of 10 or less
                // are left as they are, which avoids amplifying sensor noise in flat or dark
                // scenes. The stretch happens per frame, so a global brightness change that alters
                // the range also shifts every pixel's value.
                if (range > 10) // Only normalize if there's meaningful contrast
                {
                    for (var i = 0; i < miniPixelNeeded; i++)
                        currentGray[i] = (byte)((currentGray[i] - minVal) * 255 / range);
                }

                // Compare with the last-processed buffer under the frame lock
                lock (_frameLock)
                {
                // The grey and Lab modes share _previousWidth and _previousHeight, but each checks
                // its own buffer. Switching modes therefore re-seeds through the null or length
                // check on the first frame.
                if (_previousGray == null || _previousGray.Length < miniPixelNeeded ||
                    _previousWidth != miniWidth || _previousHeight != miniHeight)
                {
                    // First frame or size changed - store and skip
                    if (_previousGray == null || _previousGray.Length < miniPixelNeeded)
                        _previousGray = new byte[miniPixelNeeded];
                    System.Buffer.BlockCopy(currentGray, 0, _previousGray, 0, miniPixelNeeded);
                    _previousWidth = miniWidth;
                    _previousHeight = miniHeight;
                    return;
                }

                var grid = _motionGrid;
                if (grid == null || grid.Columns != _gridColumns || grid.Rows != _gridRows)
                {
                    // Copy first so the next frame compares against the buffer we just downsampled, not the
                    // long-gone first frame, even if we've hit a transient grid resize.
                    System.Buffer.BlockCopy(currentGray, 0, _previousGray, 0, miniPixelNeeded);
                    return;
                }

                // Compute grid-based motion detection directly at mini-frame resolution
                double totalMotion = 0;
                var cellCount = 0;
                var activeCellCount = 0;
                var noiseFloor = _noiseFloor; // Minimum luminance delta to count as motion
                var zone = string.IsNullOrEmpty(_selectedZone) ? null : _cameraInterface.GetZoneByName(_selectedZone);

                // Process each grid square at mini-frame native resolution
                for (var gridRow = 0; gridRow < grid.Rows; gridRow++)
                {
                    var startY = gridRow * miniHeight / grid.Rows;
                    var endY = (gridRow + 1) * miniHeight / grid.Rows;

                    for (var gridCol = 0; gridCol < grid.Columns; gridCol++)
                    {
                        var startX = gridCol * miniWidth / grid.Columns;
                        var endX = (gridCol + 1) * miniWidth / grid.Columns;

                        // Zone filtering: zero out cells wholly outside any polygon in the zone, skip pixel comparison.
                        if (zone != null)
                        {
                            var cellCenterX = (gridCol + 0.5) / grid.Columns;
                            var cellCenterY = (gridRow + 0.5) / grid.Rows;
                            if (!IsPointInZone(cellCenterX, cellCenterY, zone))
                            {
                                grid[gridCol, gridRow] = 0f;
                                continue;
                            }
                        }

                        // Single pass over pixels: compute both difference count and pixel count together
                        var diffCount = 0;
                        var pixelCount = 0;
                        for (var y = startY; y < endY; y++)
                        {
                            var pixelIndex = y * miniWidth + startX;
                            for (var x = startX; x < endX; x++)
                            {
                                var delta = Math.Abs(currentGray[pixelIndex] - _previousGray[pixelIndex]);

                                // NoiseFloor is clamped to 1..255, so a delta must be at least 2
                                // to count. At 255 nothing can count.
                                if (delta > noiseFloor)
                                    diffCount++;
                                pixelCount++;

                                pixelIndex++;
                            }
                        }

                        // Normalize to 0.0 - 1.0: changed pixels / total pixels in this grid square
                        var normalized = pixelCount > 0 ? (float)diffCount / pixelCount : 0f;
                        grid[gridCol, gridRow] = normalized;
                        totalMotion += normalized;
                        cellCount++;

                        if (normalized > 0.05f)
                            activeCellCount++;
                    }
                }

                // Store current grid as previous for next frame
                System.Buffer.BlockCopy(currentGray, 0, _previousGray, 0, miniPixelNeeded);

                var sqrtMotion = Math.Sqrt(cellCount > 0 ? (double)activeCellCount / cellCount : 0); // Normalized 0-1

                _currentMotionLevel = sqrtMotion;
                MotionLevelChanged?.Invoke(this, sqrtMotion);

                if (sqrtMotion >= _minMotionLevel && sqrtMotion <= _maxMotionLevel)
                {
                    _lastMotionTime = DateTime.Now;
                    _isMotionDetected = true;
                    Update();
                }
                } // end lock (_frameLock)
            }
        }

        public override void OnTick100Ms()
        {
            if (_isMotionDetected)
            {
                var now = DateTime.Now;
                // _lastMotionTime is always set whenever _isMotionDetected becomes true, so the
                // subtraction has a value here. The trigger stays on for at least
                // MinimumActivationTime after the last in-range frame, and the 100 ms tick adds up
                // to one tick of delay.
                if ((now - _lastMotionTime) > TimeSpan.FromMilliseconds(_minimumActivationTime))
                {
                    _isMotionDetected = false;
                    Update();
                }
            }
        }

        protected override void Update(bool ignoreTiming = false)
        {
            // The result must be set before base.Update runs so the base sees the current state.
            base.UpdateResult(_isMotionDetected);
            base.Update(ignoreTiming);
        }

        public override ActionTriggerConfigBase GetConfig()
        {
            return new MotionDetectedConfig
            {
                GridColumns = GridColumns,
                GridRows = GridRows,
                SelectedZone = SelectedZone,
                MinimumActivationTime = MinimumActivationTime,
                NoiseFloor = NoiseFloor,
                UsePerceptualMotion = UsePerceptualMotion,
                PerceptualThreshold = PerceptualThreshold,
                MaxFps = MaxFps,
                MinMotionLevel = MinMotionLevel,
                MaxMotionLevel = MaxMotionLevel,
                InvertOutput = InvertOutput,
                Id = Id
            };
        }

        public override async ValueTask DisposeAsync()
        {
            // Unsubscribe from events
            _cameraInterface.ZonesUpdated -= OnZonesUpdated;

            // Clear motion grid from camera interface
            _cameraInterface.SetMotionGrid(Id, null);

            if (_videoFrameSource != null)
            {
                _videoFrameSource.FrameReceived -= OnVideoBranchFrameReceived;
                await _videoFrameSource.DisposeAsync();
                _videoFrameSource = null;
            }
        }

        /// <summary>
        /// Converts an 8-bit sRGB triple to CIE L*a*b* (D65 white point). Inverse-gamma decodes each channel into
        /// linear RGB first (sRGB is gamma-encoded so direct subtraction across pixels would treat midtones as
        /// 5-10× too bright), then runs the RGB→XYZ→L*a*b* chain. Result values are roughly uniform across the
        /// entire colour space, so a single perceptual-distance threshold lines up with what a human actually
        /// notices as "this pixel changed".
        /// </summary>
        private static void RgbToLab(byte r, byte g, byte b, out float L, out float A, out float B)
        {
            // Linearise sRGB.
            var rLin = GammaToLinear(r / 255.0f);
            var gLin = GammaToLinear(g / 255.0f);
            var bLin = GammaToLinear(b / 255.0f);

            // RGB → XYZ (sRGB primaries, D65 reference white).
            var x = rLin * 0.4124564f + gLin * 0.3575761f + bLin * 0.1804375f;
            var y = rLin * 0.2126729f + gLin * 0.7151522f + bLin * 0.0721750f;
            var z = rLin * 0.0193339f + gLin * 0.1191920f + bLin * 0.9503041f;

            // Normalise to D65 white (X = 95.047, Y = 100, Z = 108.883).
            x /= 0.95047f;
            y /= 1.00000f;
            z /= 1.08883f;

            // XYZ → L*a*b* nonlinearity (cube root above eta, linear below).
            x = LabF(x);
            y = LabF(y);
            z = LabF(z);

            // L* ranges from 0 for black to 100 for white. a* and b* are signed and roughly within
            // ±128 for sRGB input.
            L = 116.0f * y - 16.0f;
            A = 500.0f * (x - y);
            B = 200.0f * (y - z);
        }

        private static float GammaToLinear(float channel)
        {
            // Standard sRGB inverse-gamma decode.
            return channel <= 0.04045f ? channel / 12.92f : MathF.Pow((channel + 0.055f) / 1.055f, 2.4f);
        }

        private static float LabF(float t)
        {
            // Piecewise: cube root above the linear-domain threshold (6/29)³, linear below. Standard CIE 1976.
            const float labDelta = 6.0f / 29.0f;
            // Above (6/29)³ ≈ 0.00886 the cube root is used. Below it, the linear segment meets
            // the cube root continuously at that point.
            return t > labDelta * labDelta * labDelta ? MathF.Pow(t, 1.0f / 3.0f) : t / (3.0f * labDelta * labDelta) + 4.0f / 29.0f;
        }

        /// <summary>
        /// Zone membership: any of the zone's polygons that contains the normalised (x, y) point under even-odd ray
        /// casting. A point on a polygon's edge counts as inside in whichever direction the ray happens to cross
        /// it - acceptable for coarse motion-grid filtering.
        /// </summary>
        private static bool IsPointInZone(double x, double y, CameraZone zone)
        {
            foreach (var polygon in zone.Points)
            {
                // Polygons with fewer than 3 points enclose no area and are skipped. A zone with
                // no usable polygons therefore zeroes every cell.
                if (polygon.Count < 3) continue;
                if (IsPointInPolygon(x, y, polygon)) return true;
            }
            return false;
        }

        private static bool IsPointInPolygon(double x, double y, IReadOnlyList<ConfigPoint> polygon)
        {
            var inside = false;
            var n = polygon.Count;
            for (int i = 0, j = n - 1; i < n; j = i++)
            {
                var xi = polygon[i].X; var yi = polygon[i].Y;
                var xj = polygon[j].X; var yj = polygon[j].Y;
                // The straddle test guarantees yi ≠ yj before the division, so horizontal edges
                // never divide by zero.
                if ((yi > y) != (yj > y) && x < (xj - xi) * (y - yi) / (yj - yi) + xi)
                    inside = !inside;
            }
            return inside;
        }
    }
}
