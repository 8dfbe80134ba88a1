namespace IxneVik.Service;

/// <summary>One scan's outcome as its session checked it against the request.</summary>
internal sealed record WorkerResult(string Verdict, string Sha256, long Bytes, string[] Detections,
    bool InspectionComplete, long DurationMs);
