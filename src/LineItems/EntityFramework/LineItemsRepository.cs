/*
 * Implements ILineItemsRepository over a LineItemsDbContext that it receives and keeps.
 */
namespace PriraTor.AuthorityServer.LineItems.EntityFramework
{
    public class LineItemsRepository : ILineItemsRepository
    {
        private readonly LineItemsDbContext _context;

        public LineItemsRepository(LineItemsDbContext context)
        {
            _context = context;
        }
    }
}
