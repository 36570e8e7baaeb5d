using System.Net.Http;
using System.Text.Json;
using NiceExplorer.Services;

namespace NiceExplorer.Services;

/// <summary>Meteo per il comando {meteo}. Usa i servizi gratuiti di Open-Meteo: prima cerca le
/// coordinate della citta' cercata, poi scarica meteo attuale e previsioni dei prossimi 3
/// giorni. Restituisce un testo gia' pronto da dare in pasto all'IA, oppure null se manca la citta',
/// manca la rete o la ricerca fallisce.</summary>
public static class Weather
{
    /// <summary>
    /// One client is shared by every call. Each request fails after 8 seconds.
    /// </summary>
    private static readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(8) };

    private static string Describe(int code) => code switch
    {
        0 => "sereno",
        1 => "prevalentemente sereno",
        2 => "parzialmente nuvoloso",
        3 => "coperto",
        45 or 48 => "nebbia",
        51 or 53 or 55 => "pioviggine",
        56 or 57 => "pioviggine gelata",
        61 => "pioggia debole",
        63 => "pioggia",
        65 => "pioggia forte",
        66 or 67 => "pioggia gelata",
        71 => "neve debole",
        73 => "neve",
        75 => "neve forte",
        77 => "granelli di neve",
        80 => "rovesci deboli",
        81 => "rovesci",
        82 => "rovesci violenti",
        85 or 86 => "rovesci di neve",
        95 => "temporale",
        96 or 99 => "temporale con grandine",
        _ => "variabile",
    };

    public static async Task<string?> GetAsync(string? city, CancellationToken ct = default)
    {
        // A null city becomes empty and then gives null.
        city = city?.Trim() ?? "";
        // niente citta' o niente rete: nessun testo
        if (city.Length == 0 || !WebSearch.IsOnline) return null;
        try
        {
            var lang = LanguageManager.CurrentLanguage;
            // prima geocoding: citta' -> lat/lon; dopo il meteo con i dati strutturati
            var geo = await http.GetStringAsync($"https://geocoding-api.open-meteo.com/v1/search?name={Uri.EscapeDataString(city)}&count=1&language={lang}&format=json", ct);
            using var g = JsonDocument.Parse(geo);
            // An unknown city gives null rather than an error.
            if (!g.RootElement.TryGetProperty("results", out var res) || res.GetArrayLength() == 0) return null;
            var first = res[0];
            var lat = first.GetProperty("latitude").GetDouble();
            var lon = first.GetProperty("longitude").GetDouble();
            var name = first.GetProperty("name").GetString() ?? city;
            // The country is optional and is left out of the heading when it is missing.
            var country = first.TryGetProperty("country", out var c) ? (c.GetString() ?? "") : "";
            // Coordinates are formatted with the invariant culture, so a decimal comma never ends
            // up in the query.
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            var url = $"https://api.open-meteo.com/v1/forecast?latitude={lat.ToString(inv)}&longitude={lon.ToString(inv)}"
                    + $"&current=temperature_2m,apparent_temperature,weather_code,wind_speed_10m,precipitation"
                    + $"&daily=weather_code,temperature_2m_max,temperature_2m_min,precipitation_probability_max"
                    + $"&timezone=auto&forecast_days=4";
            var w = await http.GetStringAsync(url, ct);
            using var d = JsonDocument.Parse(w);
            var cur = d.RootElement.GetProperty("current");
            var daily = d.RootElement.GetProperty("daily");

            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"Meteo per {name}{(country.Length > 0 ? " (" + country + ")" : "")}, dati Open-Meteo:");
            sb.AppendLine($"Adesso: {Describe(cur.GetProperty("weather_code").GetInt32())}, "
                        + $"{cur.GetProperty("temperature_2m").GetDouble():0.#} gradi (percepiti {cur.GetProperty("apparent_temperature").GetDouble():0.#}), "
                        + $"vento {cur.GetProperty("wind_speed_10m").GetDouble():0} km/h, precipitazioni {cur.GetProperty("precipitation").GetDouble():0.#} mm.");
            var dates = daily.GetProperty("time");
            var dayLabels = new[] { "Oggi", "Domani", "Dopodomani", "Fra tre giorni" };
            // Fewer returned days shorten the list. The limit of 4 keeps the index inside the
            // labels.
            for (int i = 0; i < Math.Min(4, dates.GetArrayLength()); i++)
                sb.AppendLine($"{dayLabels[i]} ({dates[i].GetString()}): {Describe(daily.GetProperty("weather_code")[i].GetInt32())}, "
                            + $"minima {daily.GetProperty("temperature_2m_min")[i].GetDouble():0.#} e massima {daily.GetProperty("temperature_2m_max")[i].GetDouble():0.#} gradi"
                            + (daily.GetProperty("precipitation_probability_max")[i].ValueKind == JsonValueKind.Number
                                ? $", probabilita' di pioggia {daily.GetProperty("precipitation_probability_max")[i].GetInt32()}%" : "")
                            + ".");
            sb.Append("Fonte: https://open-meteo.com/");
            return sb.ToString();
        }
        // HttpClient's timeout also ends in a cancellation: only the caller's cancel is passed
        // on, a feed too slow to answer gives null like any other failure.
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch { return null; }
    }
}
