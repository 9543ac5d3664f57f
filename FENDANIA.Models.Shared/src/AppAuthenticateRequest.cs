namespace FENDANIA.Models.Shared;

/// <summary>
/// Represents an authentication request for application credentials.
/// </summary>
/// <param name="Username">Username of the request</param>
/// <param name="Password">Password of the request</param>
public record AppAuthenticateRequest(string Username, string Password);
