/*
 * An ASP.NET Core controller that receives an ILineItemsRepository through its constructor and
 * keeps it.
 */
using Microsoft.AspNetCore.Mvc;

namespace PriraTor.AuthorityServer.LineItems
{
    public class LineItemsController : ControllerBase
    {
        private readonly ILineItemsRepository _repository;

        public LineItemsController(ILineItemsRepository repository)
        {
            _repository = repository;
        }
    }
}
