using System;
using System.Collections.Generic;
using System.Windows.Media;

namespace NiceExplorer.Services;

/// <summary>
/// Style of speech balloons: shape, fill, border and text colours.
/// Kind: 0 = oval, 1 = rectangle (with the radius of the corners),
/// 2 = shout (with a number of spikes).
/// The colors are WITHOUT alpha (#RRGGBB): the opacity goes separate.
/// </summary>
public sealed class BalloonStyle
{
	public string Name { get; set; } = "Stile";
	public int Kind { get; set; }                              // 0 ovale, 1 rettangolo, 2 strillo
	public double Round { get; set; } = 0.75;                  // rettangolo: raggio degli angoli 0..1
	public int Spikes { get; set; } = 16;                      // strillo: numero di punte
	public string Fill { get; set; } = "#FFFFFF";              // colore di riempimento
	public double FillOpacity { get; set; } = 1.0;             // 0..1
	public string Border { get; set; } = "#000000";            // bordo: colore
	public double BorderOpacity { get; set; } = 1.0;           // 0..1
	public double BorderWidth { get; set; } = 1.0;             // bordo: spessore
	// Text color (defaults to black).
	public string TextColor { get; set; } = "#000000";
	public double TextOpacity { get; set; } = 1.0;
	public double TailBase { get; set; } = 1.0;                // 0..1 larghezza della base della coda

	/// <summary>
	/// A shallow copy is a full copy here, since every property is a string or a value type.
	/// </summary>
	public BalloonStyle Clone() => (BalloonStyle)MemberwiseClone();

	/// <summary>
	/// This must list every property; a property added to the class but not here is silently kept
	/// from the old value.
	/// </summary>
	public void CopyFrom(BalloonStyle o)
	{
		Name = o.Name; Kind = o.Kind; Round = o.Round; Spikes = o.Spikes;
		Fill = o.Fill; FillOpacity = o.FillOpacity;
		Border = o.Border; BorderOpacity = o.BorderOpacity; BorderWidth = o.BorderWidth;
		TextColor = o.TextColor; TextOpacity = o.TextOpacity; TailBase = o.TailBase;
	}

	/// <summary>Read "#RRGGBB" (or a named color); without alpha.</summary>
	public static Color ParseColor(string? s, Color fallback)
	{
		try
		{
			if (!string.IsNullOrWhiteSpace(s) &&
				ColorConverter.ConvertFromString(s.Trim()) is Color c)
				return Color.FromRgb(c.R, c.G, c.B);
		}
		catch { }
		return fallback;
	}

	public static string ToHex(Color c) => $"#{c.R:X2}{c.G:X2}{c.B:X2}";

	/// <summary>A solid Brush color+opacity (for the preview).</summary>
	public static Brush MakeBrush(string hex, double opacity, Color fallback)
	{
		var c = ParseColor(hex, fallback);
		// Opacity is clamped to 0..1 before scaling, so 0.5 gives A = 128 and out-of-range values
		// give 0 or 255.
		c.A = (byte)Math.Round(255 * Math.Clamp(opacity, 0, 1));
		var b = new SolidColorBrush(c);
		// A frozen brush can be used from any thread and WPF does not track changes to it.
		b.Freeze();
		return b;
	}

	/// <summary>Standard styles.</summary>
	public static List<BalloonStyle> Defaults() =>
	[
		new() { Name = "Ovale", Kind = 0 },
		new() { Name = "Rettangolo arrotondato", Kind = 1, Round = 0.75 },
		new() { Name = "Rettangolo", Kind = 1, Round = 0 },
		new() { Name = "Strillo (a punte)", Kind = 2, Spikes = 16 },
	];
}
