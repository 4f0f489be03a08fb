// Small replacement for the LeanTween asset: the tweens, eases and settings the game's scripts use.
using System;
using System.Collections.Generic;
using UnityEngine;

public enum LeanTweenType
{
    easeInBack,
    easeInOutBounce,
    easeInOutSine,
    easeOutBack,
    easeOutBounce,
    easeOutElastic,
    easeOutQuart
}

/// <summary>
/// One tween: moves a value of its GameObject's transform from where it is when the tween starts
/// (after its delay) to the target over its duration.
/// </summary>
public class LTDescr
{
    internal enum Kind
    {
        Move,
        MoveLocal,
        MoveX,
        MoveY,
        Scale,
        Spline
    }

    internal GameObject gameObject;
    internal Kind kind;
    internal Vector3 from;
    internal Vector3 to;
    internal Vector3[] path;
    internal float time;
    internal float delay;
    internal float passed;
    internal bool started;
    internal LeanTweenType? ease;

    internal LTDescr(GameObject gameObject, Kind kind, Vector3 to, float time)
    {
        this.gameObject = gameObject;
        this.kind = kind;
        this.to = to;
        this.time = time;
    }

    public LTDescr setDelay(float delay)
    {
        this.delay = delay;
        return this;
    }

    public LTDescr setEase(LeanTweenType easeType)
    {
        ease = easeType;
        return this;
    }

    public void cancel()
    {
        LeanTween.tweens.Remove(this);
    }

    /// <summary>
    /// Advances the tween by dt seconds; returns true when it has finished.
    /// </summary>
    internal bool Advance(float dt)
    {
        passed += dt;
        if (passed < delay)
        {
            return false;
        }

        Transform trans = gameObject.transform;
        if (!started)
        {
            started = true;
            switch (kind)
            {
                case Kind.Move:
                case Kind.MoveX:
                case Kind.MoveY:
                    from = trans.position;
                    break;
                case Kind.MoveLocal:
                    from = trans.localPosition;
                    break;
                case Kind.Scale:
                    from = trans.localScale;
                    break;
            }
        }

        float ratio = time > 0f ? Math.Min((passed - delay) / time, 1f) : 1f;
        bool done = ratio >= 1f;
        // The last frame sets the exact end value.
        float eased = done ? 1f : Ease(ratio);

        Vector3 value = from + (to - from) * eased;
        switch (kind)
        {
            case Kind.Move:
                trans.position = value;
                break;
            case Kind.MoveLocal:
                trans.localPosition = value;
                break;
            case Kind.MoveX:
                Vector3 px = trans.position;
                px.x = value.x;
                trans.position = px;
                break;
            case Kind.MoveY:
                Vector3 py = trans.position;
                py.y = value.y;
                trans.position = py;
                break;
            case Kind.Scale:
                trans.localScale = value;
                break;
            case Kind.Spline:
                trans.position = done ? path[path.Length - 2] : SplinePoint(eased);
                break;
        }
        return done;
    }

    /// <summary>
    /// Catmull-Rom spline through path[1] .. path[n-2]; the first and last points only shape the
    /// ends. Each segment takes an equal share of t.
    /// </summary>
    private Vector3 SplinePoint(float t)
    {
        int segments = path.Length - 3;
        float u = t * segments;
        int i = Math.Clamp((int)Math.Floor(u), 0, segments - 1);
        float s = u - i;
        Vector3 p0 = path[i];
        Vector3 p1 = path[i + 1];
        Vector3 p2 = path[i + 2];
        Vector3 p3 = path[i + 3];
        return (p1 * 2f
                + (p2 - p0) * s
                + (p0 * 2f - p1 * 5f + p2 * 4f - p3) * (s * s)
                + (p1 * 3f - p0 - p2 * 3f + p3) * (s * s * s)) * 0.5f;
    }

    private float Ease(float t)
    {
        const float back = 1.70158f;
        switch (ease)
        {
            case LeanTweenType.easeInBack:
                return (back + 1f) * t * t * t - back * t * t;
            case LeanTweenType.easeOutBack:
                float b = t - 1f;
                return 1f + (back + 1f) * b * b * b + back * b * b;
            case LeanTweenType.easeOutBounce:
                return OutBounce(t);
            case LeanTweenType.easeInOutBounce:
                return t < 0.5f ? (1f - OutBounce(1f - 2f * t)) / 2f : (1f + OutBounce(2f * t - 1f)) / 2f;
            case LeanTweenType.easeInOutSine:
                return -(MathF.Cos(MathF.PI * t) - 1f) / 2f;
            case LeanTweenType.easeOutElastic:
                if (t <= 0f)
                {
                    return 0f;
                }
                return MathF.Pow(2f, -10f * t) * MathF.Sin((t * 10f - 0.75f) * (2f * MathF.PI / 3f)) + 1f;
            case LeanTweenType.easeOutQuart:
                return 1f - MathF.Pow(1f - t, 4f);
            default:
                return t;
        }
    }

    private static float OutBounce(float t)
    {
        const float n = 7.5625f;
        const float d = 2.75f;
        if (t < 1f / d)
        {
            return n * t * t;
        }
        if (t < 2f / d)
        {
            t -= 1.5f / d;
            return n * t * t + 0.75f;
        }
        if (t < 2.5f / d)
        {
            t -= 2.25f / d;
            return n * t * t + 0.9375f;
        }
        t -= 2.625f / d;
        return n * t * t + 0.984375f;
    }
}

/// <summary>
/// Runs every tween from the Update of one hidden GameObject, created on first use.
/// </summary>
public class LeanTween : MonoBehaviour
{
    /// <summary>
    /// Tweens advance only on every lazyUpateSkipFrames-th frame, by the time of the frames
    /// they skipped.
    /// </summary>
    public static int lazyUpateSkipFrames = 1;

    internal static readonly List<LTDescr> tweens = new List<LTDescr>();

    private static LeanTween instance;
    private int frame;
    private float skippedTime;

    public static bool isTweening(GameObject gameObject)
    {
        return tweens.Exists(tween => tween.gameObject == gameObject);
    }

    public static LTDescr move(GameObject gameObject, Vector3 to, float time)
    {
        return Add(new LTDescr(gameObject, LTDescr.Kind.Move, to, time));
    }

    public static LTDescr moveLocal(GameObject gameObject, Vector3 to, float time)
    {
        return Add(new LTDescr(gameObject, LTDescr.Kind.MoveLocal, to, time));
    }

    public static LTDescr moveX(GameObject gameObject, float to, float time)
    {
        return Add(new LTDescr(gameObject, LTDescr.Kind.MoveX, new Vector3(to, 0f, 0f), time));
    }

    public static LTDescr moveY(GameObject gameObject, float to, float time)
    {
        return Add(new LTDescr(gameObject, LTDescr.Kind.MoveY, new Vector3(0f, to, 0f), time));
    }

    public static LTDescr scale(GameObject gameObject, Vector3 to, float time)
    {
        return Add(new LTDescr(gameObject, LTDescr.Kind.Scale, to, time));
    }

    public static LTDescr moveSpline(GameObject gameObject, Vector3[] to, float time)
    {
        LTDescr tween = new LTDescr(gameObject, LTDescr.Kind.Spline, to[to.Length - 2], time);
        tween.path = to;
        return Add(tween);
    }

    private static LTDescr Add(LTDescr tween)
    {
        if (instance == null)
        {
            // LeanTween's own setup hides its object and marks it DontDestroyOnLoad; this stub
            // makes a plain GameObject with neither.
            instance = new GameObject("~LeanTween").AddComponent<LeanTween>();
        }
        // LeanTween holds at most 400 tweens unless init is given more, and logs an error once
        // they run out; this list grows without limit.
        tweens.Add(tween);
        return tween;
    }

    private void Update()
    {
        skippedTime += Time.deltaTime;
        ++frame;
        if (lazyUpateSkipFrames > 1 && frame % lazyUpateSkipFrames != 0)
        {
            return;
        }
        float dt = skippedTime;
        skippedTime = 0f;

        // In creation order, so a tween that starts as another ends takes over its end value.
        for (int i = 0; i < tweens.Count; ++i)
        {
            LTDescr tween = tweens[i];
            if (tween.gameObject == null || tween.Advance(dt))
            {
                tweens.RemoveAt(i);
                --i;
            }
        }
    }
}
