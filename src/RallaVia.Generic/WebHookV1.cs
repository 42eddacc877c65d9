namespace RallaVia.Generic;

/// <summary>
/// The web-hook listener registered as WebHook.IListen; nothing in the app asks it for anything.
/// </summary>
internal record WebHookV1 : IComponent, WebHook.IListen
{
	public void Setup(IExpress app) { }
}
