/*
 * Extension methods that read user identity values from claims, either from a ClaimsPrincipal
 * directly or by first awaiting the current authentication state from an
 * AuthenticationStateProvider and then delegating to the matching ClaimsPrincipal method.
 */
using Microsoft.AspNetCore.Components.Authorization;
using System.Security.Claims;

namespace Sydara.Components.Shared;

/// <summary>Đọc EmpId từ claim.</summary>
public static class AuthenticationStateProviderExtensions
{
    public static async Task<string?> GetEmpIdAsync(this AuthenticationStateProvider authStateProvider)
    {
        var state = await authStateProvider.GetAuthenticationStateAsync();
        return state.User.GetEmpId();
    }

    /// <summary>Đọc UserId từ claim UserId hoặc NameIdentifier.</summary>
    public static async Task<int?> GetUserIdAsync(this AuthenticationStateProvider authStateProvider)
    {
        var state = await authStateProvider.GetAuthenticationStateAsync();
        return state.User.GetUserId();
    }

    /// <summary>Đọc UserId từ claim UserId hoặc NameIdentifier.</summary>
    public static int? GetUserId(this ClaimsPrincipal user)
    {
        // A present UserId claim wins even when it is not numeric, so NameIdentifier is only tried
        // when UserId is absent; e.g. UserId "abc" yields null.
        var raw = user.FindFirst("UserId")?.Value
                  ?? user.FindFirst(ClaimTypes.NameIdentifier)?.Value;
        // Non-numeric, zero or negative values give null, so "0" and "-3" are treated as no user.
        return int.TryParse(raw, out var id) && id > 0 ? id : null;
    }

    /// <summary>EmpId từ claim: <c>EmpId</c> (ưu tiên), sau đó <c>UserEmpId</c>/<c>userEmpId</c>/<c>employeeId</c>.</summary>
    public static string? GetEmpId(this ClaimsPrincipal user)
    {
        var raw = user.FindFirst("EmpId")?.Value
                  ?? user.FindFirst("UserEmpId")?.Value
                  ?? user.FindFirst("userEmpId")?.Value
                  ?? user.FindFirst("employeeId")?.Value;
        // Only trimmed; a whitespace-only claim comes back as an empty string rather than null.
        return raw?.Trim();
    }

    /// <summary>Đọc MaCNBP từ claim.</summary>
    public static async Task<string?> GetMaCNBPAsync(this AuthenticationStateProvider authStateProvider)
    {
        var state = await authStateProvider.GetAuthenticationStateAsync();
        return state.User.GetMaCNBP();
    }

    /// <summary>Đọc MaCNBP từ claim.</summary>
    public static string? GetMaCNBP(this ClaimsPrincipal user)
    {
        var raw = user.FindFirst("MaCNBP")?.Value
                  ?? user.FindFirst("maCNBP")?.Value;
        return raw?.Trim();
    }
}
