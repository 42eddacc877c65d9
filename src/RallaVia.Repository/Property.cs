namespace RallaVia.Repository;

/// <summary>
/// Properties kept with a file: on Windows in an alternate data stream beside its content;
/// elsewhere there is no such place and PropertyWrite gives null.
/// </summary>
public static class Property
{
    public record Writer(FileInfo File)
    {
        public void EndDate(DateTimeOffset at)
            => System.IO.File.WriteAllText(File.FullName + ":EndDate", at.RFC3339());
    }

    public static Writer? PropertyWrite(this FileInfo file)
        => OperatingSystem.IsWindows() && file.Exists ? new Writer(file) : null;
}
