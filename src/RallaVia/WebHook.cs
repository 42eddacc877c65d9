namespace RallaVia;

/// <summary>
/// The web-hook listener the Generic composition registers (service WebHook.IListen). No part of
/// the app calls it, so it has no members.
/// </summary>
public interface WebHook
{
    public interface IListen { }
}
