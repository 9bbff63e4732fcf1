using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;

/// <summary>
/// One page of the signed-in player's own finished games. The first <see cref="ProfileCount"/> entries are what the
/// profile page shows inline; the History screen walks the rest a page at a time.
/// </summary>
public static class RecentMatchesService
{
    /// <summary>How many of the newest matches the profile page lists inline.</summary>
    public const int ProfileCount = 3;

    /// <summary>Batch size for History pages.</summary>
    public const int HistoryPageSize = 20;

    /// <summary>
    /// Asks the server for one page of the newest matches.
    /// </summary>
    public static async Task<ApiResult<RecentMatchesResponse>> FetchAsync(int page, int perPage)
    {
        if (!LaravelApi.IsConfigured)
            return ApiResult<RecentMatchesResponse>.Fail("not_configured", "Matches unavailable right now.");
        if (!LaravelSession.IsLoggedIn)
            return ApiResult<RecentMatchesResponse>.Fail("not_signed_in", "Sign in to see your matches.");

        try
        {
            var response = await LaravelApi.GetAsync<RecentMatchesResponse>(
                $"/me/matches?page={page}&per_page={perPage}");
            // An empty body is normalised to an empty page, so callers never need to check Matches
            // for null.
            response ??= new RecentMatchesResponse();
            response.Matches ??= new List<RecentMatchDto>();
            return ApiResult<RecentMatchesResponse>.Success(response);
        }
        catch (LaravelApiException e)
        {
            Debug.LogWarning($"RecentMatchesService: {e.Code} ({e.StatusCode}) - {e.Message}");
            return ApiResult<RecentMatchesResponse>.Fail(e.Code,
                e.Code == "connection_failed" ? "Couldn't reach the server." : "Couldn't load your matches.");
        }
        catch (Exception e)
        {
            Debug.LogWarning($"RecentMatchesService: {e.Message}");
            return ApiResult<RecentMatchesResponse>.Fail("unexpected", "Couldn't load your matches.");
        }
    }
}
