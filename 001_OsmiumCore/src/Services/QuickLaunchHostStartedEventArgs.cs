/*
 * Event payload carrying four values, all required and init-only: an app name, an executable path,
 * a requester device id and a local-launch flag.
 */
using System.Net.Http;
using System.Net.WebSockets;
using System.Text.Json;
using Osmium.Core.Models;

namespace Osmium.Core.Services;

public sealed class QuickLaunchHostStartedEventArgs : EventArgs
{
    /// <summary>
    /// Because these are required init-only properties, every creator must set all four in the
    /// object initializer, and they cannot change afterward.
    /// </summary>
    public required string AppName          { get; init; }
    public required string ExePath           { get; init; }
    public required string RequesterDeviceId { get; init; }
    public required bool   IsLocalLaunch     { get; init; }
}
