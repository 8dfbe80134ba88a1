namespace IxneVik.Service;

/// <summary>The type of EngineStatus.ExecutionBlocking, which the service leaves null.</summary>
public sealed class ExecutionBlockingStatus;
