using CloudServer.Models.Common;
using CloudServer.Models.Dtos;

namespace CloudServer.Services;

/// <summary>Entry of a member of one gym at another gym of the network, paid with credits.</summary>
public interface INetworkAccessService
{
    Task<ApiResponse<NetworkAccessResponse>> Decide(Guid? installationId, NetworkAccessRequest req, CancellationToken ct = default);
}
