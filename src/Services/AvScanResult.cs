/*
 * Three outcomes a virus scan can report: Clean, Infected or Error.
 */
namespace InstaVibe.Services
{
    public enum AvScanResult
    {
        Clean,
        Infected,
        Error
    }
}
