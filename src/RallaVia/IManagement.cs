namespace RallaVia;

/// <summary>
/// The cloud management service: its address is kept in the CloudService setting.
/// </summary>
public interface IManagement
{
    public record CloudService(Uri Remote);
}
