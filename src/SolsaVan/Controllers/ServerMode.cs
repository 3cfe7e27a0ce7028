/*
 * Lists the three states a server mode value can take.
 */
namespace SolsaVan.Controllers
{
    public enum ServerMode
    {
        OK,
        FirstRun,
        NeedsMigrate
    }
}
