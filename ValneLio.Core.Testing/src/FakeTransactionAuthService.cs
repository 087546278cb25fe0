using ValneLio.Core.Auth;

namespace ValneLio.Core.Testing.Fakes;

/// <summary>Records a start call's inputs.</summary>
public sealed record TransactionCall(
    AuthProvider Provider, AuthIntent Intent, string? Challenge, string? InviteCode, string? Bearer);

/// <summary>Records a complete call's inputs.</summary>
public sealed record CompleteCall(
    string TransactionId, string? HandoffCode, string? Verifier, DeviceDescriptor? Device);

/// <summary>Records a take-over call's inputs.</summary>
public sealed record TakeoverCall(string Ticket, DeviceDescriptor Device);

/// <summary>Records a refresh call's inputs.</summary>
public sealed record RefreshCall(string RefreshToken, string OperationId);

/// <summary>Records a profile call's inputs.</summary>
public sealed record ProfileCall(string? Handle, string? DisplayName, string? Bearer);
