// Replacement for the TinyTween helper the scripts name: a float tween started from, to, over a
// duration with a scale function, advanced by Update(delta).
using System;

namespace TinyTween
{
    public enum TweenState { Running, Paused, Stopped }

    public static class ScaleFuncs
    {
        /// <summary>Overshoots and settles at 1, like a spring let go.</summary>
        public static readonly Func<float, float> ElasticEaseOut = t =>
            t <= 0f ? 0f : t >= 1f ? 1f : (float)(Math.Pow(2, -10 * t) * Math.Sin((t * 10 - 0.75) * (2 * Math.PI / 3)) + 1);
    }

    public class Tween<T>
    {
        readonly Func<T, T, float, T> lerp;
        T start, end;
        float duration, elapsed;
        Func<float, float> scale;

        public Tween(Func<T, T, float, T> lerp) { this.lerp = lerp; State = TweenState.Stopped; }
        public TweenState State { get; private set; }
        public T CurrentValue { get; private set; }

        public void Start(T from, T to, float durationSeconds, Func<float, float> scaleFunc)
        {
            start = from;
            end = to;
            duration = durationSeconds;
            scale = scaleFunc;
            elapsed = 0f;
            CurrentValue = from;
            State = TweenState.Running;
        }

        public void Update(float deltaTime)
        {
            if (State != TweenState.Running) return;
            elapsed += deltaTime;
            if (elapsed >= duration)
            {
                CurrentValue = end;
                State = TweenState.Stopped;
                return;
            }
            CurrentValue = lerp(start, end, scale(elapsed / duration));
        }
    }

    public class FloatTween : Tween<float>
    {
        public FloatTween() : base((a, b, t) => a + (b - a) * t) { }
    }
}
