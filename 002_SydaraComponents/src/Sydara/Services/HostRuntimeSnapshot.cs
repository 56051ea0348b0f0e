/*
 * Immutable records bundle a host's client, channel and platform details with its license data,
 * and AppVersion is "1.0.0" unless the caller supplies one.
 */
using System;

namespace Sydara.Services;

public sealed record HostRuntimeSnapshot(
    string ClientId,
    string Channel,
    string PlatformDetail,
    HostLicenseSnapshot License,
    string AppVersion = "1.0.0");

public sealed record HostLicenseSnapshot(
    string Company,
    string Address,
    string Email,
    string Phone,
    string MacAddress,
    string SoftType,
    DateTime FirstDate,
    DateTime EndDate,
    bool Stop,
    int PackageType);
