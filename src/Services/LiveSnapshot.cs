using System.Collections.Generic;

namespace NiceExplorer.Services;

/// <summary>
/// Fotografia istantanea dell'hardware, per la pagina Info: CPU, RAM, GPU e ventole in questo momento.
/// </summary>
public sealed class LiveSnapshot
{
    public double CpuTotal;
    /// <summary>
    /// Threads starts as an empty array, never null, so it can be iterated before the first
    /// reading.
    /// </summary>
    public double[] Threads = System.Array.Empty<double>();
    public long RamTotal, RamUsed;

    /// <summary>(Nome, impegno %, memoria usata dedicata) per ogni adattatore video.</summary>
    public List<(string Name, double Usage, long Mem)> Gpus = new();
    public bool GpuAvailable;

    /// <summary>(Etichetta, RPM) delle ventole; vuota se il sensore non risponde o non c'è.</summary>
    public List<(string Name, int Rpm)> Fans = new();
    /// <summary>
    /// FanNote starts empty rather than null.
    /// </summary>
    public string FanNote = "";
}
