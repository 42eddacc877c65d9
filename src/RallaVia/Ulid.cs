namespace RallaVia;

/// <summary>
/// Time-ordered ids on the Ulid package, for play records.
/// </summary>
public static class Ulid
{
    public static string Next() => System.Ulid.NewUlid().ToString();
}
