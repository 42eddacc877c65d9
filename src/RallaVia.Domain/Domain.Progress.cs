namespace RallaVia.Domain;

/// <summary>
/// The state of a job's progress (IBackend.Job.ProgressStatus.Type).
/// </summary>
public enum Progress
{
    Processing,
    Done,
    Fail,
}
