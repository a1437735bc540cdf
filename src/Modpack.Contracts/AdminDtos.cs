/*
 * Plain data shapes for admin operations: granting a named user a subscription, and submitting or
 * reading mappings from a role code to an artifact code on a release channel.
 */
namespace Modpack.Contracts;

public sealed class GrantSubscriptionRequest
{
    public string Username { get; set; } = string.Empty;
    public int Days { get; set; } = 30;
    public string PlanCode { get; set; } = "supporter";
    public string Source { get; set; } = "manual_admin";
}

public sealed class LauncherRoleMappingRequest
{
    public string RoleCode { get; set; } = string.Empty;
    public string ArtifactCode { get; set; } = string.Empty;
    /// <summary>
    /// Required starts true on the request, while the summary's Required starts false and carries
    /// only what is assigned to it.
    /// </summary>
    public bool Required { get; set; } = true;
    public string Channel { get; set; } = "stable";
}

public sealed class LauncherRoleMappingSummary
{
    public long Id { get; set; }
    public string RoleCode { get; set; } = string.Empty;
    public string ArtifactCode { get; set; } = string.Empty;
    public string Channel { get; set; } = "stable";
    public bool Required { get; set; }
    public DateTime CreatedAtUtc { get; set; }
}
