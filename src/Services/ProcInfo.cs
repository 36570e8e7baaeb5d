/*
 * Holds one process's details and risk score; Trusted needs SigStatus exactly "Valid", and Verdict
 * gives separate labels for Score of at least 5, 3 to 4, and below 3.
 */
namespace NiceExplorer.Services;

public sealed class ProcInfo
{
    public string Name = "";
    public int Pid, Parent;
    public string ParentName = "";
    public string Path = "";
    public string CommandLine = "";
    public string SigStatus = "";
    public string Signer = "";
    public string Sha256 = "";
    public string Online = "";
    public string Web = "";
    public int Score;
    public int Count = 1;
    public long Memory;
    public bool Trusted => SigStatus == "Valid";
    public string Verdict => Score >= 5 ? "Sospetto" : Score >= 3 ? "Da controllare" : "Normale";
    public List<string> Reasons = [];
}
