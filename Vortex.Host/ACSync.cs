namespace Vortex.Host;

/// <summary>
/// Program.cs registers this service, and nothing in this version uses it or says what it does;
/// it stays empty so that the registration stands.
/// </summary>
public sealed class ACSync
{
}
