namespace RallaVia.Player;

/// <summary>
/// The schedule player: builds a schedule, keeps it, and raises ProgramBeginning whenever its
/// active item changes. The constants are its local web routes and their operation names.
/// </summary>
public interface IControl
{
    public const string ProgramSchedule = "/api/v3/programs/schedule";
    public const string ProgramMinimize = "/api/v3/programs/minimize";
    public const string ResumePlaying = "/api/v3/programs/resume";
    public const string ResumePlayingRPC = "/rpc/v3/programs/resume";

    Program.ISource? Skd { get; }
    Program.ISource? Build(RallaVia.IContext o, IProgram.Skd a);
    void Schedule(RallaVia.IContext o, Program.ISource a);
    void Schedule(RallaVia.IContext o);
    void Clear(RallaVia.IContext o);
}
