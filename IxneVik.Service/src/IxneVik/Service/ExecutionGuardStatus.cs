namespace IxneVik.Service;

/// <summary>Registered by Program; no part of the service reads a member of it yet.</summary>
public sealed class ExecutionGuardStatus;
