/*
 * Queries the company endpoint and reads the result as a company list.
 */
namespace BriteNor.BCOP.Communication.Operations;

[Endpoint(Endpoint.Company)]
public class Company : ODataQuery<List<Models.Company>>
{

}
