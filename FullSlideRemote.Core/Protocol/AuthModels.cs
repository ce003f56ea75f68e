/*
 * Immutable request and reply records for device authentication; a reply's status is "approved"
 * unless another is given.
 */
namespace FullSlideRemote.Core.Protocol;

public sealed record AuthRequest(string DeviceId, string? DeviceName = null);

public sealed record AuthResponse(bool Ok, string? Token, string? Message, string Status = "approved", string? RequestId = null);
