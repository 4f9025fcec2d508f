using System;
using System.Collections.Generic;

namespace ObneMex;

internal sealed record HubDevice(
    string Id,
    string Name,
    string Os);

/// <summary>
/// Optional members sit last so existing positional construction keeps compiling; a new field added
/// earlier would shift every argument. Record equality compares Devices by list reference, not
/// contents.
/// </summary>
internal sealed record HubLicence(
    string Id,
    string Key,
    string Plan,
    string Interval,
    int Seats,
    string Status,
    DateTimeOffset CurrentPeriodEnd,
    string Role,
    bool Usable,
    bool HasSubscription,
    List<HubDevice> Devices,
    int DaysLeft,
    Price? Price = null,                              // client-rendered pricing figures and labels
    bool Prepaid = false);                            // standing on paid-through time, not a recurring subscription

/// <summary>
/// Size and Sha256 may be null, so size display and hash checks must allow their absence.
/// </summary>
internal sealed record PackageInfo(
    string Version,
    int Build,
    string? Notes,
    long? Size,
    string? Sha256,
    bool Required,
    DateTimeOffset PublishedAt);

/// <summary>
/// TrialDays defaults to 2 when not supplied, and the UI text depends on it.
/// </summary>
internal sealed record HubProduct(
    string Id,
    string Name,
    string Kind,
    List<string> RevitVersions,
    List<HubLicence> Licenses,
    bool CanInstall,
    string? InstallMessage,
    PackageInfo? Latest,
    bool TrialAvailable = false,                // no usable licence, but a self-serve trial exists
    int TrialDays = 2);                         // its length, so the UI can say "2 days free"

internal sealed record HubLinks(
    string Account,
    string Pricing);

internal sealed record HubUser(
    string Email,
    string Name);

internal sealed record LoginReply(
    string Token,
    string HubToken,
    DateTimeOffset ExpiresAt,
    HubUser User);

internal sealed record RefreshReply(
    string Token,
    DateTimeOffset ExpiresAt,
    HubUser User);

internal sealed record ProductsReply(
    List<HubProduct> Products,
    HubLinks Links);

/// <summary>
/// The public product list: only Id, Name, Kind and RevitVersions are sent.
/// </summary>
internal sealed record CatalogReply(
    List<HubProduct> Products);

internal sealed record HubConfig(
    string? GoogleClientId);

internal sealed record DownloadReply(
    string Url,
    string Sha256,
    int Build);

/// <summary>Amount is in minor units: 129900 is 1,299.00.</summary>
internal sealed record Price(
    string Currency,
    long Amount);
