using CloudServer.Models.Common;
using CloudServer.Models.Dtos;

namespace CloudServer.Services;

/// <summary>What an entry at a gym costs a member in credits, with peak pricing and services.</summary>
public interface ICreditEngineService
{
    Task<ApiResponse<ComputeCostResultDto>> ComputeCost(Guid memberId, Guid homeGymId, ComputeCostRequestDto req, CancellationToken ct = default);
}
