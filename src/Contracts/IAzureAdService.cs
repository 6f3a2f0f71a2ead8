using Galrodex.RecyclingGuide.Contracts.Dto;

namespace Galrodex.RecyclingGuide.Contracts.Interface;

/// <summary>
/// The user directory; the library's caller hands in its implementation.
/// </summary>
public interface IAzureAdService
{
    Task<AdUserDto> GetAdUser(string userId);
}
