namespace RallaVia;

/// <summary>
/// Random ids on the Nanoid package: Alphabet for short ids, Hex for the 32-character client id.
/// </summary>
public static class Nanoid
{
    public static string Alphabet(int size) => NanoidDotNet.Nanoid.Generate(size: size);

    public static string Hex(int size) => NanoidDotNet.Nanoid.Generate("0123456789abcdef", size);
}
