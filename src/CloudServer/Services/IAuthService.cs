/*
 * Declares owner-side sign-in: login, reading the signed-in user, and creating an owner user under
 * a given gym, each wrapped in ApiResponse.
 */
using CloudServer.Models.Common;
using CloudServer.Models.Dtos;

namespace CloudServer.Services;

public interface IAuthService
{
    Task<ApiResponse<LoginResponse>> Login(LoginRequest req);
    Task<ApiResponse<OwnerUserDto>> GetMe();
    Task<ApiResponse<OwnerUserDto>> CreateOwnerUser(Guid gymId, CreateOwnerUserRequest req);
}
