/*
 * Contract for line item storage, declaring no members.
 */
namespace PriraTor.AuthorityServer.LineItems
{
    public interface ILineItemsRepository
    {
    }
}
