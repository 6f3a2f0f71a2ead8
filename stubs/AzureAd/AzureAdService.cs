// Stand-in for the Azure AD directory behind IAzureAdService: it knows no directory and answers
// every user id with a user of that id.
using Galrodex.RecyclingGuide.Contracts.Dto;
using Galrodex.RecyclingGuide.Contracts.Interface;

namespace Galrodex.RecyclingGuide.AzureAd;

public class AzureAdService : IAzureAdService
{
    public Task<AdUserDto> GetAdUser(string userId)
    {
        return Task.FromResult(new AdUserDto { Id = userId, DisplayName = userId });
    }
}
