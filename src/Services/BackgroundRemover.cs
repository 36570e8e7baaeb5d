using System;
using System.Net.Http;
using System.Threading;

namespace NiceExplorer.Services;

/// <summary>Background removal for images with a segmentation model (1024x1024 input).</summary>
public static class BackgroundRemover
{
	private const int S = 1024;

	/// <summary>
	/// Straight-alpha BGRA in -> straight-alpha BGRA out (alpha = the model's
	/// mask, resized back to the source's size). Blocking, call
	/// it on a background thread; throws if the components are not there.
	/// </summary>
	public static byte[] Run(byte[] px, int w, int h, CancellationToken ct)
	{
		// Checked before any work so a missing model fails fast instead of after the resize loop.
		if (!AiComponents.BackgroundReady)
			throw new InvalidOperationException("I file per rimuovere lo sfondo non sono stati scaricati.");

		// Input: 1024x1024, bilinear resize, x/255 - 0.5, channel planes in RGB order.
		var tensor = new float[3 * S * S];
		// Scale factors map output pixel centres back to the source; for example w = 2048 gives sx
		// = 2, so output x 0 samples source x 0.5.
		double sx = (double)w / S, sy = (double)h / S;
		for (int oy = 0; oy < S; oy++)
		{
			// The clamp keeps edge samples inside the image; x1 and y1 repeat the last row or
			// column when x0 or y0 is already at the edge.
			double fy = Math.Clamp((oy + 0.5) * sy - 0.5, 0, h - 1);
			int y0 = (int)fy, y1 = Math.Min(h - 1, y0 + 1); double ty = fy - y0;
			for (int ox = 0; ox < S; ox++)
			{
				double fx = Math.Clamp((ox + 0.5) * sx - 0.5, 0, w - 1);
				int x0 = (int)fx, x1 = Math.Min(w - 1, x0 + 1); double tx = fx - x0;
				int i00 = (y0 * w + x0) * 4, i10 = (y0 * w + x1) * 4, i01 = (y1 * w + x0) * 4, i11 = (y1 * w + x1) * 4;
				for (int c = 0; c < 3; c++)
				{
					double top = px[i00 + c] * (1 - tx) + px[i10 + c] * tx;
					double bot = px[i01 + c] * (1 - tx) + px[i11 + c] * tx;
					float v = (float)((top * (1 - ty) + bot * ty) / 255.0 - 0.5);
					// Source bytes are B, G, R, so channel c goes to plane 2 - c; for example blue
					// (c = 0) lands in plane 2.
					tensor[(2 - c) * S * S + oy * S + ox] = v;          // BGRA source -> RGB planes
				}
			}
		}
		ct.ThrowIfCancellationRequested();

		var alphaSmall = Ort.Run1(AiComponents.BackgroundPath, tensor, [1, 3, S, S], S * S);
		ct.ThrowIfCancellationRequested();

		// Normalise the mask (range per image), then resize
		// with bilinear interpolation and apply it as the output alpha channel.
		float mn = float.MaxValue, mx = float.MinValue;
		// The min/max stretch maps the darkest mask value to 0 and the brightest to 1, whatever
		// the model's output range.
		foreach (var a in alphaSmall) { if (a < mn) mn = a; if (a > mx) mx = a; }
		// The 1e-6 floor avoids dividing by zero when the mask is flat.
		float rng = Math.Max(1e-6f, mx - mn);

		var result = (byte[])px.Clone();
		double rx = (double)S / w, ry = (double)S / h;
		for (int oy = 0; oy < h; oy++)
		{
			double fy = Math.Clamp((oy + 0.5) * ry - 0.5, 0, S - 1);
			int y0 = (int)fy, y1 = Math.Min(S - 1, y0 + 1); double ty = fy - y0;
			for (int ox = 0; ox < w; ox++)
			{
				double fx = Math.Clamp((ox + 0.5) * rx - 0.5, 0, S - 1);
				int x0 = (int)fx, x1 = Math.Min(S - 1, x0 + 1); double tx = fx - x0;
				double a = (alphaSmall[y0 * S + x0] * (1 - tx) + alphaSmall[y0 * S + x1] * tx) * (1 - ty)
						 + (alphaSmall[y1 * S + x0] * (1 - tx) + alphaSmall[y1 * S + x1] * tx) * ty;
				a = Math.Clamp((a - mn) / rng, 0, 1);
				int oi = (oy * w + ox) * 4 + 3;
				// The mask multiplies the existing alpha rather than replacing it, so pixels that
				// were already transparent stay transparent; +0.5 rounds to the nearest byte.
				result[oi] = (byte)(result[oi] * a + 0.5);
			}
		}
		return result;
	}
}
