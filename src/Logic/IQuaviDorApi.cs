/*
 * Posts a JSON body to a path, cancellably, and returns an ApiResponse.
 */
using System.Threading;
using System.Threading.Tasks;

namespace FendaZo.Logic;

public interface IQuaviDorApi
{
    Task<ApiResponse> PostAsync(string path, string json, CancellationToken ct);
}
