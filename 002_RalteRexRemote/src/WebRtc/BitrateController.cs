namespace RalteRex.Remote.WebRtc;

/// <summary>Сходинка якості переглядача.</summary>
public sealed record QualityTier(int Height, int MinKbps);

/// <summary>
/// Контролер бітрейту WebRTC-відеопотоку: різке зниження при падінні прийому чи втратах,
/// повільний підйом після паузи, обережність біля виміряної стелі
/// та квантування до тирів із затримкою підйому.
/// </summary>
public sealed class BitrateController
{
    private static int TierCap(StreamQuality q) => q switch
    {
        StreamQuality.Medium => 2000,
        StreamQuality.Low => 600,
        _ => 6000
    };

    public const int MinKbps = 150;
    public const int StartKbps = 1500;
    /// <summary>Висота джерела — вище неї тир не піднімається.</summary>
    private readonly int _sourceHeight;

    public BitrateController(StreamQuality quality, int sourceHeight)
    {
        _sourceHeight = sourceHeight;
        Quality = quality;
        // The start rate never exceeds the quality cap, so Low starts at 600 rather than 1500.
        TargetKbps = Math.Min(StartKbps, MaxKbps);
        Tier = TierFor(TargetKbps);
    }

    public StreamQuality Quality { get; private set; }
    public int TargetKbps { get; private set; }
    public int MaxKbps => TierCap(Quality);
    /// <summary>
    /// A source height of zero or less means unknown, so only the quality limit applies.
    /// </summary>
    private int MaxHeight => Math.Min(Quality switch
    {
        StreamQuality.Medium => 720,
        StreamQuality.Low => 360,
        _ => 1080
    }, _sourceHeight > 0 ? _sourceHeight : int.MaxValue);
    public QualityTier Tier { get; private set; }
    public int SentKbps { get; private set; }

    /// <summary>Вікно за два звіти: усереднення відправки та прийому.</summary>
    private readonly List<(double sent, double recv)> _window = [];
    /// <summary>Стеля, зафіксована при перевантаженні, та час її фіксації.</summary>
    private double _ceilingKbps;
    private double _ceilingAt;
    private const double SettleSeconds = 15;
    private double _holdUntil;
    private double _upSince = -1;
    /// <summary>Хоч одне перевантаження вже було.</summary>
    private bool _congestedOnce;

    /// <summary>
    /// Голодування потоку: бітрейт удвічі вниз, пауза 3 с, тир лише вниз.
    /// </summary>
    public bool Starved(double now)
    {
        int oldG = TargetKbps; var oldT = Tier;
        TargetKbps = Math.Max(MinKbps, TargetKbps / 2);
        _holdUntil = now + 3;
        // The ceiling is twice the halved rate, which is roughly the rate that starved, unless the
        // floor of 150 applied.
        _ceilingKbps = TargetKbps * 2;
        _ceilingAt = now; _congestedOnce = true;
        _window.Clear();
        var st = TierFor(TargetKbps);
        // The tier only moves down here; moving up is left to Update with its delay.
        if (st.Height < Tier.Height) Tier = st;
        _upSince = -1;
        return TargetKbps != oldG || Tier != oldT;
    }

    /// <summary>Зміна «Якості» переглядача (Налаштування).</summary>
    public void SetQuality(StreamQuality quality)
    {
        Quality = quality;
        // Clamps into the new quality's range, and the tier follows at once in either direction.
        TargetKbps = Math.Clamp(TargetKbps, MinKbps, MaxKbps);
        Tier = TierFor(TargetKbps);
        _upSince = -1;
    }

    public bool Update(double now, long sentBytes, long receivedBytes, long lost, long received)
    {
        int oldT = TargetKbps;
        var oldTier = Tier;
        _window.Add((sentBytes, receivedBytes));
        if (_window.Count > 2) _window.RemoveAt(0);
        double sent = _window.Sum(w => w.sent), recv = _window.Sum(w => w.recv);
        double avgRecvKbps = recv * 8 / 1000 / _window.Count;   // саме те, що прийшло
        SentKbps = (int)(sent * 8 / 1000 / _window.Count);  // для інфо «як йде»
        // With no packets reported, loss counts as zero, not as an error.
        double lossFrac = lost + received > 0 ? (double)lost / (lost + received) : 0;

        // Вниз: виміряний провал прийому або втрати понад 10%.
        bool fall = _window.Count == 2 && sent * 8 / 1000 / 2 > 100 && recv < 0.8 * sent;
        // A fall needs two reports and an average send above 100 kbps, so idle periods with tiny
        // byte counts do not cut the rate.
        if (fall || lossFrac > 0.10)
        {
            // падіння прийому → крок до 85% прийнятого, інакше м'який крок
            double next = Math.Min(TargetKbps * 0.75, fall ? avgRecvKbps * 0.85 : TargetKbps * 0.75);
            _ceilingKbps = fall ? avgRecvKbps : TargetKbps;
            _ceilingAt = now;
            TargetKbps = (int)Math.Clamp(next, MinKbps, MaxKbps);
            _holdUntil = now + 3;
            _congestedOnce = true;
            _window.Clear();                               // нові свіжі виміри після зупинки
        }
        // Проблем немає — підйом після паузи; біля стелі — обережно.
        else if (now >= _holdUntil && lossFrac < 0.03)
        {
            // When the encoder sends under half the target, the target is not really being tested,
            // so growth stays at 6%.
            bool clean = sent * 8 / 1000 / Math.Max(1, _window.Count) > 0.5 * TargetKbps;
            // Within 15 s of congestion the rate creeps toward 95% of the ceiling but never drops.
            // Example: target 1000 and ceiling 1100 give 1045.
            TargetKbps = (int)Math.Clamp(!_congestedOnce ? TargetKbps * (clean ? 1.20 : 1.06)
                    : _ceilingKbps <= 0 ? TargetKbps * (clean ? 1.12 : 1.06)
                    : now - _ceilingAt < SettleSeconds
                        ? Math.Max(TargetKbps, Math.Min(TargetKbps * 1.06, 0.95 * _ceilingKbps))
                        : TargetKbps * (TargetKbps < 0.95 * _ceilingKbps ? 1.06 : 1.02),
                MinKbps, MaxKbps);
            // Passing the ceiling by more than 10% shows it is stale, so it is discarded.
            if (_ceilingKbps > 0 && TargetKbps > _ceilingKbps * 1.1) _ceilingKbps = 0;
        }

        var tLocal = TierFor(TargetKbps);
        if (tLocal.Height < Tier.Height) { Tier = tLocal; _upSince = -1; }
        // підйом тиру лише із запасом 25% і після 4 с стабільності
        else if (tLocal.Height > Tier.Height)
        {
            // Tiers run from highest to lowest, so the last match is one step above the current
            // tier within MaxHeight.
            var candidate = Tiers.Last(t => t.Height > Tier.Height && t.Height <= MaxHeight);
            // Example: 720 needs 1300 × 1.25 = 1625 kbps held for 4 s.
            if (TargetKbps >= candidate.MinKbps * 1.25)
            {
                if (_upSince < 0) _upSince = now;
                if (now - _upSince >= 4)
                {
                    Tier = candidate;
                    _upSince = -1;
                }
            }
            else _upSince = -1;
        }
        else _upSince = -1;

        return TargetKbps != oldT || Tier != oldTier;
    }

    /// <summary>
    /// Falls back to the lowest tier when nothing fits, such as a source shorter than 240.
    /// </summary>
    private QualityTier TierFor(int kbps) =>
        Tiers.FirstOrDefault(t => t.Height <= MaxHeight && kbps >= t.MinKbps) ?? Tiers[^1];

    /// <summary>Розмір масштабованого кадру (пропорції зберігаються, парні виміри H.264).</summary>
    public static (int w, int h) OutputSize(int sourceWidth, int sourceHeight, QualityTier tier)
    {
        if (sourceWidth <= 0 || sourceHeight <= 0) return (0, 0);
        int h = Math.Min(tier.Height, sourceHeight);
        // Clearing the low bit gives even sizes. Example: 1920×1080 at tier 720 gives 1280×720.
        int w = (int)Math.Round((double)sourceWidth * h / sourceHeight) & ~1;
        return (w, h & ~1);
    }

    public static readonly QualityTier[] Tiers =
    [
        new(1080, 3000),
        new(720, 1300),
        new(480, 600),
        new(360, 300),
        new(240, 0)
    ];
}
