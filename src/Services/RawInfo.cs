/*
 * Holds a camera's make, model and exposure values; Summary joins only the non-empty and positive
 * ones into one line separated by middle dots.
 */
namespace NiceExplorer.Services;

public sealed record RawInfo(
    string Make, string Model, float Iso, float Shutter, float Aperture,
    float FocalLength, DateTime? Taken, int Width, int Height)
{
    public string Summary
    {
        get
        {
            var p = new List<string>();
            var cam = (Make + " " + Model).Trim();
            if (cam.Length > 0) p.Add(cam);
            if (Iso > 0) p.Add("ISO " + Iso.ToString("0"));
            // Under one second the time is shown as a fraction: 0.004 becomes 1/250 s, while 2.5
            // stays 2.5 s.
            if (Shutter > 0) p.Add(Shutter >= 1 ? Shutter.ToString("0.#") + " s" : "1/" + Math.Round(1 / Shutter) + " s");
            if (Aperture > 0) p.Add("f/" + Aperture.ToString("0.#"));
            if (FocalLength > 0) p.Add(FocalLength.ToString("0") + " mm");
            return string.Join("  ·  ", p);
        }
    }
}
