/*
 * Runs a cursor trail as one particle system that switches on the effect name for spawning, ageing
 * and drawing. Each Update clamps the time step, ages and culls particles, then emits along the
 * pointer's path or moves the spring chain. It then calls Paint with no target, which only
 * measures, and stores the covered rectangle as Bounds. Render calls Paint again with a surface,
 * so drawing stays inside the measured area. The dirty region joins the previous frame's bounds
 * with the current ones, and Expire and CancelImmediately stop emission and clear everything at a
 * deadline or at once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace MelleVel.Trails;

/// <summary>
/// The seven effects as one particle system: each effect has its own spawn, motion and drawing
/// rule, read from the preset's numbers (clamped to the editor's ranges) and options. Sizes,
/// distances and speeds are in DIPs times the scale; "per frame" numbers of the schema are per
/// 1/60 s.
/// </summary>
internal sealed class ParticleTrail : ITrailInputEffect, ITrailLifecycle
{
    /// <summary>
    /// A struct, so list items are copied out, changed and written back in Age, while chain dots
    /// are edited in place by ref.
    /// </summary>
    private struct Particle
    {
        public double X, Y, VX, VY, Age, Life, Size, Phase;
        public uint Color;
        /// <summary>
        /// For pixels, the value of _step when the particle was spawned; Age culls it once
        /// trail_length newer steps exist.
        /// </summary>
        public long Step;
    }

    /// <summary>
    /// Turns the schema's per-frame counts into seconds: a spawn_interval of 3 frames becomes 0.05
    /// s.
    /// </summary>
    private const double Frame60 = 1.0 / 60;
    private readonly string _effect;
    private readonly Random _random;
    private readonly double _scale;
    private readonly Dictionary<string, double> _numbers = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _options = new(StringComparer.Ordinal);
    private readonly uint[] _palette;
    private readonly uint _outline;
    private readonly List<Particle> _particles = new();
    /// <summary>
    /// Stays empty except for spring, where it holds one dot per n_dots.
    /// </summary>
    private readonly Particle[] _chain = Array.Empty<Particle>();
    /// <summary>
    /// _sinceRing starts at MaxValue so the first ripple spawns on the first movement; _travel
    /// carries leftover distance between updates; _chainAlpha is the spring fade from 1 down to 0;
    /// _quality stays in [0.25, 1].
    /// </summary>
    private double _time, _travel, _sinceRing = double.MaxValue, _chainAlpha, _lastMove, _quality = 1;
    /// <summary>
    /// The last movement direction, which defaults to straight down until the pointer first moves;
    /// the pixels wave pattern uses it.
    /// </summary>
    private double _px, _py, _dirX, _dirY = 1;
    private bool _hasPointer, _chainPlaced;
    /// <summary>
    /// Counts ripples spawned, so palette ripple colours cycle in order.
    /// </summary>
    private long _step, _rings;
    /// <summary>
    /// _reach is grown by each measuring Put during a Paint without a target.
    /// </summary>
    private PixelRect _bounds, _previous, _reach;
    /// <summary>
    /// Non-null only while Render is running, which switches Put from measuring to drawing.
    /// </summary>
    private TrailSurface? _target;

    public ParticleTrail(TrailPreset preset, int seed, double scale)
    {
        _effect = preset.Effect;
        _random = new Random(seed);
        _scale = scale;
        // A number is clamped to its range and an option must be one of its values, else the default.
        foreach (var (key, min, max, fallback) in TrailSpecs.Numbers[_effect])
            _numbers[key] = preset.Numbers.TryGetValue(key, out double v) && !double.IsNaN(v) ? Math.Max(min, Math.Min(max, v)) : fallback;
        // Effects with no option table keep _options empty; lookups of their keys would throw.
        if (TrailSpecs.Options.TryGetValue(_effect, out var options))
            foreach (var (key, values) in options)
                _options[key] = preset.Options.TryGetValue(key, out string? v) && Array.IndexOf(values, v) >= 0 ? v! : values[0];
        // Fully transparent colours are dropped, and an empty palette falls back to the hue wheel
        // or to white in the colour pickers.
        _palette = preset.Colors.Where(c => c >> 24 != 0).ToArray();
        // The shadow/outline colour is AARRGGBB without '#', as the editor stores it.
        _outline = preset.Options.TryGetValue("outline_color", out string? text) && text.Length == 8
            && uint.TryParse(text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint outline) ? outline : 0xE3000000u;
        if (_effect == "spring")
        {
            // One dot per n_dots, truncated to an integer; the value is already clamped to the
            // spec range above.
            _chain = new Particle[(int)N("n_dots")];
            // Each dot gets a fixed colour once, here; in "rgb" mode Paint recomputes the colours
            // anyway.
            for (int i = 0; i < _chain.Length; i++) _chain[i].Color = PickColor(i);
        }
    }

    /// <summary>
    /// Spring is idle once its fade reaches 0; the other effects are idle once no particles remain.
    /// </summary>
    public bool IsIdle => _effect == "spring" ? _chainAlpha <= 0 : _particles.Count == 0;
    public PixelRect Bounds => _bounds;
    public bool IsStatic => IsIdle;
    public double QualityScale => _quality;
    public int DirtyRegionCount => _previous.Union(_bounds).IsEmpty ? 0 : 1;
    public bool IsFinishing { get; private set; }
    public double FinishDeadline { get; private set; }

    /// <summary>
    /// NaN resets to 1. The value scales each particle cap and the pixels spawn_rate, e.g. 0.5
    /// halves a cap of 200 to 100.
    /// </summary>
    public void SetQualityScale(double scale) => _quality = double.IsNaN(scale) ? 1 : Math.Max(0.25, Math.Min(1, scale));

    /// <summary>One region: what the last frame covered joined with what this one covers.</summary>
    public int GetDirtyRegions(PixelRect[] buffer)
    {
        // After Clear, _previous still holds the old bounds, so the vacated area is reported once
        // more and gets erased.
        PixelRect dirty = _previous.Union(_bounds);
        // Writes nothing and returns 0 for a null or empty buffer or when nothing was or is
        // covered.
        if (buffer is null || buffer.Length == 0 || dirty.IsEmpty) return 0;
        buffer[0] = dirty;
        return 1;
    }

    public void Update(TrailInput2 input, double dtSeconds) => Update(input.Pointer, dtSeconds);

    public void Update(TrailInput input, double dtSeconds)
    {
        // Clamps the step to [0, 0.1] s with NaN as 0, so a half-second stall ages particles by
        // only 0.1 s and keeps the spring from jumping.
        double dt = double.IsNaN(dtSeconds) ? 0 : Math.Max(0, Math.Min(0.1, dtSeconds));
        // Saved before the new bounds are measured, so the dirty region covers both frames.
        _previous = _bounds;
        _time = input.TimeSeconds;
        // Ageing comes before emission, so particles spawned this update start at age 0.
        Age(dt);
        bool emit = !IsFinishing && input.CursorVisible;
        double x = input.CursorX, y = input.CursorY;
        // On the first visible sample, or while the cursor is hidden, the previous point snaps to
        // the current one so dist is 0. Because _hasPointer goes false while hidden, a cursor that
        // reappears elsewhere draws no streak from where it vanished.
        if (!_hasPointer || !input.CursorVisible) { _px = x; _py = y; _hasPointer = input.CursorVisible; }
        double dx = x - _px, dy = y - _py, dist = Math.Sqrt(dx * dx + dy * dy);
        // When the pointer is still, the last direction is kept.
        if (dist > 0) { _dirX = dx / dist; _dirY = dy / dist; }
        // The chain moves even when not emitting so it can keep swinging and fade; it is only
        // refreshed as moved when emitting and the pointer actually moved.
        if (_effect == "spring") MoveChain(x, y, emit && dist > 0, dt);
        else if (emit) Emit(dx, dy, dist, dt);
        _px = x; _py = y;
        // Forces measuring mode, so the Paint below only fills _reach.
        _target = null;
        _reach = PixelRect.Empty;
        Paint();
        // Bounds becomes exactly what a later Render of this state would touch.
        _bounds = _reach;
    }

    public void Render(TrailSurface surface)
    {
        if (surface is null) throw new ArgumentNullException(nameof(surface));
        _target = surface;
        // The finally resets _target even if drawing throws, so later Paint calls from Update keep
        // measuring instead of drawing.
        try { Paint(); }
        finally { _target = null; }
    }

    /// <summary>The first call starts the finish: nothing new is emitted and the deadline is when the
    /// longest-lived particle would end.</summary>
    public bool Expire(double timeSeconds)
    {
        // Only the first call sets the deadline; later calls just check it, so the deadline never
        // moves.
        if (!IsFinishing)
        {
            IsFinishing = true;
            // Spring: the remaining fade time is alpha times idle_fade, e.g. 0.5 × 2 s = 1 s.
            // Others: the longest remaining life among live particles, or 0 with none.
            double left = _effect == "spring" ? _chainAlpha * N("idle_fade") : _particles.Count == 0 ? 0 : _particles.Max(p => p.Life - p.Age);
            FinishDeadline = timeSeconds + left;
        }
        // Before the deadline, particles keep ageing and fading through Update.
        if (timeSeconds >= FinishDeadline) Clear();
        return IsIdle;
    }

    public void CancelImmediately()
    {
        IsFinishing = true;
        // The deadline becomes the time of the last Update.
        FinishDeadline = _time;
        Clear();
    }

    private void Clear()
    {
        _particles.Clear();
        _chainAlpha = 0;
        // The old bounds move into _previous so the next dirty region still covers what
        // disappears.
        _previous = _previous.Union(_bounds);
        _bounds = PixelRect.Empty;
    }

    /// <summary>
    /// Every key read must be in the effect's number spec, or the dictionary lookup throws.
    /// </summary>
    private double N(string key) => _numbers[key];
    private double Rnd() => _random.NextDouble();

    private void Age(double dt)
    {
        // Walks backwards so RemoveAt does not skip the element that follows.
        for (int i = _particles.Count - 1; i >= 0; i--)
        {
            Particle p = _particles[i];
            p.Age += dt;
            bool dead = p.Age >= p.Life;
            switch (_effect)
            {
                case "pixels":
                    // Pixels also die once trail_length newer spawn steps have happened, whatever
                    // their age.
                    dead |= _step - p.Step >= N("trail_length");
                    break;
                case "ripples":
                    // ripple_speed is per frame, so ×60 gives DIPs per second: 2 at scale 1 grows
                    // the ring 2 DIPs in 1/60 s.
                    p.Size += N("ripple_speed") * 60 * _scale * dt;
                    dead |= p.Size >= N("max_radius") * _scale;
                    break;
                case "mix":
                    // Mix positions are computed from age in PaintMix, so nothing is integrated
                    // here.
                    break;
                default:
                    p.X += p.VX * dt; p.Y += p.VY * dt;
                    // Drag on sparkles: at dt 1/60 velocity is kept at ×0.975; the Min stops large
                    // steps from flipping its sign.
                    if (_effect == "sparkles") { p.VX *= 1 - Math.Min(1, 1.5 * dt); p.VY *= 1 - Math.Min(1, 1.5 * dt); }
                    break;
            }
            if (dead) _particles.RemoveAt(i);
            else _particles[i] = p;
        }
    }

    /// <summary>New particles along the pointer's path since the last update.</summary>
    private void Emit(double dx, double dy, double dist, double dt)
    {
        if (_effect == "ripples")
        {
            // A ring every spawn_interval frames while the pointer moves.
            _sinceRing += dt;
            // Nothing spawns while the pointer is still, but the timer keeps running, so a ring
            // appears on the next move if the interval has passed.
            if (dist <= 0 || _sinceRing < N("spawn_interval") * Frame60) return;
            _sinceRing = 0;
            // A ring starts at 1 DIP radius at the current pointer. Life is 1/(fade_speed×60):
            // fade_speed 0.02 gives about 0.83 s. At most 60 rings live, scaled by quality.
            Add(new Particle { X = _px + dx, Y = _py + dy, Size = _scale, Life = 1 / (N("fade_speed") * 60), Color = RingColor() }, 60);
            return;
        }
        // Distance between spawns: pixels every pixel_size, mix every particle_spacing, the rest
        // 40/particle_density, so density 4 gives 10 DIPs.
        double spacing = _effect switch
        {
            "pixels" => N("pixel_size"),
            "mix" => N("particle_spacing"),
            _ => 40 / N("particle_density"),
        } * _scale;
        _travel += dist;
        // Trace with spacing 10, leftover 4 and dist 25: travel 29; spawns at t = 1 − 19/25 = 0.24
        // (6 DIPs along) and at t = 0.64 (16 along); 9 carries over. Checking dist > 0 avoids
        // dividing by zero.
        while (_travel >= spacing && dist > 0)
        {
            _travel -= spacing;
            double t = 1 - _travel / dist;
            // Max(0, t) keeps a spawn from landing behind the previous pointer point when the
            // carried distance exceeds this move.
            Spawn(_px + dx * Math.Max(0, t), _py + dy * Math.Max(0, t));
        }
    }

    private void Spawn(double x, double y)
    {
        switch (_effect)
        {
            case "pixels":
            {
                // Each spawn is one step, shared by all of its particles for culling and colour.
                _step++;
                double side = N("pixel_size") * _scale;
                // spawn_rate times quality, rounded, with at least 1: rate 3 at quality 0.5 gives
                // Round(1.5) = 2.
                int count = Math.Max(1, (int)Math.Round(N("spawn_rate") * _quality));
                for (int k = 0; k < count; k++)
                {
                    // Scatters each pixel up to 2 sides either way from the path point.
                    double px = x + (Rnd() - 0.5) * 4 * side, py = y + (Rnd() - 0.5) * 4 * side;
                    // Grid snaps to cell centres: side 8 and px 13 give floor(1.625) = 1, so 12.
                    if (_options["pattern_type"] == "grid") { px = (Math.Floor(px / side) + 0.5) * side; py = (Math.Floor(py / side) + 0.5) * side; }
                    else if (_options["pattern_type"] == "wave")
                    {
                        double wave = Math.Sin(_step * 0.5) * 2 * side, along = (Rnd() - 0.5) * side;
                        // Wave replaces the scatter: it shifts across the motion direction by
                        // sin(step × 0.5) × 2 sides, with jitter of up to half a side along it.
                        px = x - _dirY * wave + _dirX * along; py = y + _dirX * wave + _dirY * along;
                    }
                    uint color = PickColor(_step);
                    // Size is half the side, because Put takes radius-like sizes; up to 1000
                    // pixels live, scaled by quality.
                    Add(new Particle { X = px, Y = py, Size = side / 2, Life = 1 / (N("fade_speed") * 60), Step = _step, Color = color }, 1000);
                }
                return;
            }
            case "mix":
            {
                // The spawn point sits diagonally down-right by 0.7 × trail_offset; travel is the
                // total displacement over the particle's life, applied as VX × ease in PaintMix,
                // not a speed.
                double offset = N("trail_offset") * _scale * 0.7, travel = N("particle_velocity") * _scale;
                double dirX = 0, dirY = 0;
                // Any other value moves up.
                switch (_options["direction"]) { case "down": dirY = 1; break; case "left": dirX = -1; break; case "right": dirX = 1; break; default: dirY = -1; break; }
                // Burstscatter ignores direction and picks a random unit vector.
                if (_options["animation_effect"] == "burstscatter") { double a = Rnd() * 2 * Math.PI; dirX = Math.Cos(a); dirY = Math.Sin(a); }
                uint color = PickColor(_step);
                // particle_lifespan is in hundredths of a second: 150 gives 1.5 s.
                Add(new Particle { X = x + offset, Y = y + offset, VX = dirX * travel, VY = dirY * travel, Life = N("particle_lifespan") / 100, Size = N("particle_size") * _scale / 2, Phase = Rnd() * 2 * Math.PI, Color = color }, 200);
                return;
            }
            default:
            {
                // Speed is 30–100% of max_speed per frame, ×60 for per second: max_speed 2 at
                // scale 1 gives 36–120 DIPs/s in a random direction.
                double speed = N("max_speed") * 60 * _scale * (0.3 + 0.7 * Rnd()), angle = Rnd() * 2 * Math.PI;
                var p = new Particle
                {
                    X = x, Y = y, VX = Math.Cos(angle) * speed, VY = Math.Sin(angle) * speed,
                    Life = N("fade_duration") * (0.7 + 0.3 * Rnd()), Size = N("particle_size") * _scale * (0.6 + 0.4 * Rnd()) / 2,
                    Phase = Rnd() * 2 * Math.PI, Color = ParticleColor(),
                };
                // Screen Y grows downward, so hearts get an upward push.
                if (_effect == "hearts") p.VY -= speed * 0.8;
                // Bubbles always rise: half of any vertical speed turned upward, plus 0.4 of the
                // speed, and little sideways drift.
                if (_effect == "bubbles") { p.VX *= 0.4; p.VY = -Math.Abs(p.VY) * 0.5 - speed * 0.4; }
                Add(p, N("particle_count"));
                return;
            }
        }
    }

    /// <summary>Adds a particle, dropping the oldest beyond the cap (scaled by the quality knob).</summary>
    private void Add(Particle p, double cap)
    {
        // The cap is scaled by quality but never below 1: 200 at 0.25 gives 50.
        int max = Math.Max(1, (int)(cap * _quality));
        while (_particles.Count >= max) _particles.RemoveAt(0);
        _particles.Add(p);
    }

    /// <summary>Hearts, sparkles, bubbles: the palette cycled at hue_speed, or the hue wheel without one.</summary>
    private uint ParticleColor()
    {
        double r = Rnd();
        // Without a palette, the hue turns with time at hue_speed per frame with up to 40° random
        // spread; with one, the random index shifts by time × hue_speed, so colours cycle through
        // the palette.
        return _palette.Length == 0
            ? TrailPaint.Hue(_time * N("hue_speed") * 60 + r * 40)
            : _palette[(int)(r * _palette.Length + _time * N("hue_speed")) % _palette.Length];
    }

    /// <summary>
    /// Palette mode hands out palette colours in ring order; otherwise the hue follows the clock.
    /// </summary>
    private uint RingColor() =>
        _options["color_mode"] == "palette" && _palette.Length > 0 ? _palette[_rings++ % _palette.Length] : TrailPaint.Hue(_time * 120);

    /// <summary>The "type" option: one colour (the palette's first), a rainbow, or a random palette colour.</summary>
    private uint PickColor(long index)
    {
        // The random number is drawn whatever the type, so every call uses the generator the same
        // way.
        double r = Rnd();
        return _options["type"] switch
        {
            "color" => _palette.Length > 0 ? _palette[0] : 0xFFFFFFFFu,
            "rgb" => TrailPaint.Hue(index * 15 + _time * 90),
            _ => _palette.Length > 0 ? _palette[(int)(r * _palette.Length)] : TrailPaint.Hue(r * 360),
        };
    }

    /// <summary>Spring: a chain of dots hung from the pointer, each pulled towards the one before.</summary>
    private void MoveChain(double x, double y, bool moved, double dt)
    {
        // The anchor sits diagonally down-right of the pointer, like the mix spawn point.
        double offset = N("trail_offset") * _scale * 0.7, ax = x + offset, ay = y + offset;
        if (!_chainPlaced)
        {
            // On first use the chain hangs straight down from the anchor, seglen apart.
            for (int i = 0; i < _chain.Length; i++) { _chain[i].X = ax; _chain[i].Y = ay + i * N("seglen") * _scale; }
            _chainPlaced = true;
        }
        if (moved) { _lastMove = _time; _chainAlpha = 1; }
        else if (_chainAlpha > 0) _chainAlpha = Math.Max(0, 1 - (_time - _lastMove) / N("idle_fade"));
        // A fully faded chain is frozen and not simulated.
        if (_chainAlpha <= 0) return;
        double k = N("spring_k") * 12 / N("mass"), g = N("gravity") * 8 * _scale, rest = N("seglen") * _scale;
        // Substeps at least 240 Hz for stability: dt 0.1 gives 24 steps of 1/240 s.
        int steps = Math.Max(1, (int)Math.Ceiling(dt * 240));
        double h = dt / steps;
        for (int s = 0; s < steps; s++)
        {
            // Dots go in order, so each one chases its predecessor's position already updated in
            // this substep.
            for (int i = 0; i < _chain.Length; i++)
            {
                // A ref, because Particle is a struct and a copy would lose the update.
                ref Particle p = ref _chain[i];
                double tx = i == 0 ? ax : _chain[i - 1].X, ty = i == 0 ? ay : _chain[i - 1].Y;
                double dx = tx - p.X, dy = ty - p.Y, d = Math.Sqrt(dx * dx + dy * dy);
                // The first dot is pulled onto the anchor with zero rest length, the others
                // towards their predecessor at seglen; the 1e-9 check avoids dividing by zero.
                double pull = d > 1e-9 ? k * (d - (i == 0 ? 0 : rest)) / d : 0;
                // Velocity is updated first and then position, with damping of ×(1 − 3h) per
                // substep.
                p.VX = (p.VX + pull * dx * h) * (1 - 3 * h);
                p.VY = (p.VY + (pull * dy + g) * h) * (1 - 3 * h);
                p.X += p.VX * h; p.Y += p.VY * h;
            }
        }
    }

    /// <summary>
    /// Walks every live particle: with a target it draws, without one it only measures, so Bounds
    /// covers exactly what Render touches.
    /// </summary>
    private void Paint()
    {
        switch (_effect)
        {
            case "pixels":
                foreach (var p in _particles)
                {
                    // Fades linearly from 1 at spawn to 0 at the end of life.
                    double alpha = 1 - p.Age / p.Life;
                    if (N("glow_effect") > 0) Put(TrailShape.Disc, p.X, p.Y, p.Size, N("glow_effect") * _scale * 2, p.Color, alpha * 0.35);
                    // The corner radius is capped at half the side so the square can round into a
                    // disc at most.
                    Put(TrailShape.Square, p.X, p.Y, p.Size, 1, p.Color, alpha, Math.Min(N("corner_radius") * _scale, p.Size));
                }
                break;
            case "ripples":
                foreach (var p in _particles)
                {
                    double max = N("max_radius") * _scale;
                    // Fades over life and also over the last 20% of max_radius: max 100 and size
                    // 90 give an edge factor of 0.5.
                    double alpha = (1 - p.Age / p.Life) * Math.Min(1, (max - p.Size) / (0.2 * max));
                    Put(TrailShape.Ring, p.X, p.Y, p.Size, 1, p.Color, alpha, N("line_width") * _scale);
                }
                break;
            case "mix":
                foreach (var p in _particles) PaintMix(p);
                break;
            case "spring":
                // Drawn from the tail forward so dot 0 ends on top; nothing is drawn once faded.
                for (int i = _chain.Length - 1; i >= 0 && _chainAlpha > 0; i--)
                {
                    // In rgb mode hues spread around the chain and shift with the last move time,
                    // so colours stop changing while the pointer rests.
                    uint color = _options["type"] == "rgb" ? TrailPaint.Hue(i * 360.0 / _chain.Length + _lastMove * 90) : _chain[i].Color;
                    PaintDot(_chain[i].X, _chain[i].Y, N("particle_size") * _scale / 2, 1, color, _chainAlpha);
                }
                break;
            default:
                foreach (var p in _particles)
                {
                    double u = p.Age / p.Life, alpha = 1 - u, x = p.X, r = p.Size;
                    // Sparkles twinkle between 0.1 and 1 of their alpha at wave_frequency; hearts
                    // and bubbles sway sideways at 1.2 Hz, with the sway growing in over the first
                    // half second.
                    if (_effect == "sparkles") alpha *= 0.55 + 0.45 * Math.Sin(p.Phase + p.Age * 2 * Math.PI * N("wave_frequency"));
                    else x += N("wave_amplitude") * _scale * Math.Sin(p.Phase + p.Age * 2 * Math.PI * 1.2) * Math.Min(1, p.Age * 2);
                    // A soft glow disc is drawn under every particle.
                    Put(TrailShape.Disc, x, p.Y, r * 0.6, N("glow_intensity") * _scale * 1.2, p.Color, alpha * 0.4);
                    if (_effect == "hearts") Put(TrailShape.Heart, x, p.Y, r, 1, p.Color, alpha);
                    else if (_effect == "sparkles") Put(TrailShape.Star, x, p.Y, r, 1, p.Color, alpha);
                    else
                    {
                        // Bubbles: a faint fill, a rim ring at least 1 DIP wide, then a white
                        // highlight up and to the left.
                        Put(TrailShape.Disc, x, p.Y, r, 1, p.Color, alpha * 0.18);
                        Put(TrailShape.Ring, x, p.Y, r, 1, p.Color, alpha, Math.Max(1, r * 0.15));
                        Put(TrailShape.Disc, x - r * 0.35, p.Y - r * 0.35, r * 0.2, 1, 0xFFFFFFFFu, alpha * 0.7);
                    }
                }
                break;
        }
    }

    /// <summary>Mix: a dot that travels particle_velocity over its life along the direction, moved by animation_effect.</summary>
    private void PaintMix(Particle p)
    {
        // u runs from 0 to 1 over life; ease is how far along the travel vector the dot is, linear
        // unless changed below.
        double u = p.Age / p.Life, ease = u, x, y, r = p.Size, alpha = 1 - u, soft = 1;
        // (nx, ny) is the unit normal to the travel direction, or zero if there is no travel.
        double len = Math.Sqrt(p.VX * p.VX + p.VY * p.VY), nx = len > 0 ? -p.VY / len : 0, ny = len > 0 ? p.VX / len : 0;
        uint color = p.Color;
        switch (_options["animation_effect"])
        {
            // Spring overshoots and settles: at u = 1/3, ease = 1 + 2/3 ≈ 1.67.
            case "spring": ease = 1 - Math.Cos(u * 3 * Math.PI) * (1 - u); break;
            case "burstscatter": ease = 1 - (1 - u) * (1 - u); break;
            // Melt travels only 30% of the distance and sags downward below instead.
            case "melt": ease = u * 0.3; break;
        }
        x = p.X + p.VX * ease; y = p.Y + p.VY * ease;
        switch (_options["animation_effect"])
        {
            case "spiral": x += Math.Cos(p.Phase + u * 4 * Math.PI) * r * (1 - u); y += Math.Sin(p.Phase + u * 4 * Math.PI) * r * (1 - u); break;
            case "pulse": r *= 1 + 0.35 * Math.Sin(u * 6 * Math.PI); break;
            case "wave": x += nx * Math.Sin(p.Phase + u * 4 * Math.PI) * r; y += ny * Math.Sin(p.Phase + u * 4 * Math.PI) * r; break;
            // Vortex ignores the eased path and circles the spawn point with a radius growing to
            // half the travel length.
            case "vortex": x = p.X + Math.Cos(p.Phase + u * 5 * Math.PI) * len * u * 0.5; y = p.Y + Math.Sin(p.Phase + u * 5 * Math.PI) * len * u * 0.5; break;
            case "melt": y += r * 4 * u * u; r *= 1 - 0.4 * u; break;
            // Floatblur doubles the radius over life and softens the edge as it grows.
            case "floatblur": r *= 1 + u; soft = 1 + u * r; break;
            case "colorswirl": color = TrailPaint.Hue(p.Phase * 57.3 + u * 720); break;
            case "shadowfade": r *= 1 - u; break;
            // Falls with age squared: at 0.5 s it has dropped 100 DIPs at scale 1.
            case "gravitydrop": y += 400 * _scale * p.Age * p.Age; break;
        }
        PaintDot(x, y, r, soft, color, alpha);
    }

    /// <summary>Mix and spring dots: the shadow (outline_color, outline_blur) under the dot.</summary>
    private void PaintDot(double x, double y, double r, double soft, uint color, double alpha)
    {
        double blur = N("outline_blur") * _scale;
        // With a blur the shadow is a soft disc of the same radius; without one it is a hard rim
        // one scaled DIP wider.
        if (blur > 0) Put(TrailShape.Disc, x, y, r, blur * 2, _outline, alpha);
        else Put(TrailShape.Disc, x, y, r + _scale, 1, _outline, alpha);
        Put(TrailShape.Disc, x, y, r, soft, color, alpha);
    }

    private void Put(TrailShape shape, double x, double y, double r, double soft, uint color, double alpha, double param = 0)
    {
        // Invisible shapes are skipped in both modes, so they never widen Bounds.
        if (alpha <= 0 || r <= 0 || color >> 24 == 0) return;
        if (_target != null) { TrailPaint.Draw(_target, shape, x, y, r, soft, color, alpha, param); return; }
        // Reach is radius plus softness (at least 1) plus a ring's line width plus 1: r 5 and soft
        // 1 give 7, so the square starts at floor(x − 7) and is ceil(14) + 2 = 16 wide.
        double reach = r + Math.Max(1, soft) + (shape == TrailShape.Ring ? param : 0) + 1;
        // NaN coordinates are left out so they cannot corrupt the union.
        if (double.IsNaN(reach) || double.IsNaN(x) || double.IsNaN(y)) return;
        int left = (int)Math.Floor(x - reach), top = (int)Math.Floor(y - reach), size = (int)Math.Ceiling(2 * reach) + 2;
        _reach = _reach.Union(new PixelRect(left, top, size, size));
    }
}
