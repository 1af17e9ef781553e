/*
 * Computes rainbow colours for a tint. Rgb converts between RGB and the hue of a fully saturated,
 * full-brightness HSV wheel, RainbowSettings holds the options and parses the style text, and
 * RainbowPolicy decides whether a tint applies. RainbowCycle.Apply checks that policy and either
 * returns the original colour or calls Evaluate. For SmoothHue, Evaluate maps absolute time
 * straight to a hue. For RandomVivid, it advances a timer by each frame's delta and blends between
 * two pseudo-random hues from a seeded generator, keeping that state across calls until Reset.
 */
using System;
using System.Globalization;

namespace GlowStickOnBodyRestored
{
	/// <summary>可渲染 RGB 三元组（0-1）。</summary>
	internal struct Rgb
	{
		public Rgb(float r, float g, float b)
		{
			R = r;
			G = g;
			B = b;
		}

		public float R;
		public float G;
		public float B;

		public float Max => Math.Max(R, Math.Max(G, B));
		public float Min => Math.Min(R, Math.Min(G, B));

		/// <summary>HSV 色相 [0,1)。黑/白等灰色无色相返回 -1。</summary>
		public float Hue()
		{
			float max = Max;
			float delta = max - Min;
			if (delta <= 1e-6f)
			{
				return -1f;
			}
			float h;
			// Near-ties for the maximum resolve in the order R, G, B; e.g. (1, 0.5, 0) gives delta
			// 1, h 0.5 and hue 0.0833.
			if (max - R <= 1e-7f)
			{
				h = ((G - B) / delta) % 6f;
			}
			else if (max - G <= 1e-7f)
			{
				h = ((B - R) / delta) + 2f;
			}
			else
			{
				h = ((R - G) / delta) + 4f;
			}
			if (h < 0f)
			{
				h += 6f;
			}
			return h / 6f;
		}

		/// <summary>饱和度 HSV 颜色环（0=红 → 1/6=黄 → 1/3=绿 → 1/2=青 → 2/3=蓝 → 5/6=洋红 → 1 回到红）。</summary>
		public static Rgb FromHue(float hue)
		{
			// Any hue, negative or above 1, wraps into [0,1) before scaling to six sectors; e.g.
			// hue 1.25 gives h 1.5, sector 1 and f 0.5, so (0.5, 1, 0). The % 6 sends an h of
			// exactly 6, which float rounding can give for hues just below an integer, back to
			// sector 0.
			float h = (hue - (float)Math.Floor(hue)) * 6f;
			int sector = ((int)Math.Floor(h)) % 6;
			float f = h - (float)Math.Floor(h);
			float q = 1f - f;
			return sector switch
			{
				0 => new Rgb(1f, f, 0f),
				1 => new Rgb(q, 1f, 0f),
				2 => new Rgb(0f, 1f, f),
				3 => new Rgb(0f, q, 1f),
				4 => new Rgb(f, 0f, 1f),
				_ => new Rgb(1f, 0f, q)
			};
		}

		public override string ToString() =>
			string.Format(CultureInfo.InvariantCulture, "({0:0.000},{1:0.000},{2:0.000})", R, G, B);
	}

	internal enum RainbowStyle
	{
		/// <summary>平缓色相漂移：连续环路上的慢速色相漂移；每 PeriodSeconds 秒无缝切换整整一圈。</summary>
		SmoothHue = 0,
		/// <summary>固定间隔产生新的高饱和度色相，并在 IntervalSeconds 内平滑过渡。</summary>
		RandomVivid = 1,
	}

	internal struct RainbowSettings
	{
		public bool Enabled;
		public RainbowStyle Style;
		/// <summary>SmoothHue 每圈时长（最短 0.01 秒）。</summary>
		public double PeriodSeconds;
		/// <summary>RandomVivid 两次随机色之间的间隔（最短 0.05 秒）。</summary>
		public double IntervalSeconds;
		public bool OnlyMounted;

		public static RainbowStyle ParseStyle(string value)
		{
			// A null string or any text without 随机 falls back to SmoothHue.
			return value != null && value.Contains("随机") ? RainbowStyle.RandomVivid : RainbowStyle.SmoothHue;
		}
	}

	/// <summary>纯决策：何时应用彩虹色。</summary>
	internal static class RainbowPolicy
	{
		public static bool ShouldApply(bool enabled, bool onlyMounted, bool isMounted)
		{
			return enabled && (!onlyMounted || isMounted);
		}
	}

	/// <summary>彩虹循环状态机，随机数由构造函数种子确定。</summary>
	internal sealed class RainbowCycle
	{
		private uint _rng;
		private bool _primed;
		private double _timer;
		private float _hueFrom;
		private float _hueTo;
		private const float MinHueStep = 0.12f;
		private const double MinPeriod = 0.01;
		private const double MinInterval = 0.05;

		/// <summary>
		/// A zero seed becomes 1; the default seed gives the same hue sequence every run.
		/// </summary>
		public RainbowCycle(uint seed = 0x9E3779B9u)
		{
			_rng = (seed == 0 ? 1u : seed);
		}

		public int SwitchCount { get; private set; }
		public int EvaluateCount { get; private set; }
		public float CurrentHue { get; private set; }
		/// <summary>仅当前 RandomVivid 过渡的起止色。</summary>
		public Rgb SegmentStart => Rgb.FromHue(_hueFrom);
		public Rgb SegmentEnd => Rgb.FromHue(_hueTo);

		public static Rgb EvaluateSmoothHue(double time, double periodSeconds)
		{
			// A period at or below 0.01 s clamps to 0.01, and negative times wrap forward; e.g.
			// time -1 with period 4 gives phase 3, hue 0.75, colour (0.5, 0, 1).
			double period = periodSeconds <= MinPeriod ? MinPeriod : periodSeconds;
			double phase = time % period;
			if (phase < 0)
			{
				phase += period;
			}
			return Rgb.FromHue((float)(phase / period));
		}

		/// <summary>以 [0,1) 为模空间的色相插值，走最近弧而非长弧。</summary>
		public static float LerpHue(float from, float to, float t)
		{
			// Picks the shorter way around the wheel; e.g. from 0.9 to 0.1 the diff -0.8 becomes
			// +0.2, and t 0.5 gives 1.0, which wraps to 0.
			float diff = to - from;
			if (diff > 0.5f) diff -= 1f;
			else if (diff < -0.5f) diff += 1f;
			float h = from + diff * t;
			return h - (float)Math.Floor(h);
		}

		public Rgb Evaluate(double time, double deltaSeconds, RainbowStyle style, double periodSeconds, double intervalSeconds)
		{
			EvaluateCount++;
			if (style == RainbowStyle.SmoothHue)
			{
				Rgb smooth = EvaluateSmoothHue(time, periodSeconds);
				CurrentHue = smooth.Hue();
				return smooth;
			}
			double interval = intervalSeconds <= MinInterval ? MinInterval : intervalSeconds;
			// The first RandomVivid call after construction or Reset picks two hues at least
			// MinHueStep apart and restarts the timer.
			if (!_primed)
			{
				_hueFrom = NextHue(0f);
				_hueTo = NextHue(_hueFrom);
				_primed = true;
				_timer = 0;
			}
			// Zero or negative deltas do not advance the timer.
			_timer += deltaSeconds > 0 ? deltaSeconds : 0;
			if (_timer >= interval)
			{
				// The overshoot is dropped rather than carried, so a call switches at most once
				// even when its delta spans several intervals.
				_timer = 0;
				_hueFrom = _hueTo;
				_hueTo = NextHue(_hueFrom);
				SwitchCount++;
			}
			double t = _timer / interval;
			if (t > 1) t = 1;
			float h = LerpHue(_hueFrom, _hueTo, (float)t);
			CurrentHue = h;
			return Rgb.FromHue(h);
		}

		public Rgb Apply(double time, double deltaSeconds, Rgb original, RainbowSettings settings, bool isMounted)
		{
			if (!RainbowPolicy.ShouldApply(settings.Enabled, settings.OnlyMounted, isMounted))
			{
				// CurrentHue follows the colour actually returned, so it is -1 for a grey
				// original.
				CurrentHue = original.Hue();
				return original;
			}
			return Evaluate(time, deltaSeconds, settings.Style, settings.PeriodSeconds, settings.IntervalSeconds);
		}

		public void Reset()
		{
			// EvaluateCount and CurrentHue are kept; the next RandomVivid call re-primes from the
			// current generator state, so its hues differ from the first run's.
			_primed = false;
			_timer = 0;
			SwitchCount = 0;
		}

		private float NextHue(float previous)
		{
			// Distance is measured around the wheel; e.g. previous 0.95 and draw 0.05 differ by
			// 0.9, counted as 0.1, which is below 0.12, so the draw is rejected.
			for (int attempt = 0; attempt < 32; attempt++)
			{
				float h = NextFloat();
				float delta = Math.Abs(h - previous);
				if (delta > 0.5f) delta = 1f - delta;
				if (delta >= MinHueStep)
				{
					return h;
				}
			}
			// 极少见：全部被排除时选最远的可行色相（previous + 0.5）
			return LerpHue(previous, previous + 0.5f, 1f);
		}

		private float NextFloat()
		{
			// The multiply-add wraps modulo 2^32 through uint overflow; the top 24 bits divided by
			// 2^24 give a float in [0,1).
			_rng = _rng * 1664525u + 1013904223u;
			return (_rng >> 8) / 16777216f;
		}
	}
}
