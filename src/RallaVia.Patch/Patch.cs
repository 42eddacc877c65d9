namespace RallaVia.Patch;

/// <summary>
/// Installs an update package from an OTA task (Backend.PatchV3).
/// </summary>
public interface IControl
{
}
