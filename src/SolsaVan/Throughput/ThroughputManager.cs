namespace SolsaVan.Throughput
{
    /// <summary>
    /// Throughput counter operations; only its registration uses it in this server
    /// </summary>
    public class ThroughputManager
    {
    }
}
