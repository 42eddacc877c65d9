/*
 * Keeps two registries: actions mapped to asynchronous authorization checks, and lowercased
 * authentication type names mapped to handlers. Registering under an existing key replaces the
 * earlier entry. Lookups of unregistered keys fall back to a check that throws Forbidden, or to an
 * Unknown authentication built from the requested type.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using RallaVia;

#pragma warning disable IDE0130
namespace RallaVia.IAMe;

record V4 : IAM
{
    public readonly Dictionary <string, IAM.Determine <Task>> Az = new();
    public readonly Dictionary <string, IAM.Authentication> An = new();

    /// <summary>
    /// Action keys are matched case-sensitively, unlike authentication types.
    /// </summary>
    public void Authorize(string action, IAM.Determine <Task> determine)
    {
        Az.Remove(action);
        Az.Add(action, determine);
    }

    public void Authorize(string action, IAM.Determine determine)
    {
        // Wraps the synchronous check so it completes at once.
        Authorize(action, (o, id) =>
        {
            determine (o,  id);
            return Task.CompletedTask;
        });
    }

    public IAM.Determine <Task> Authorize(string action)
    {
        if (Az.TryGetValue(action, out var r))
            return r;
        return (o, id) =>
        {
            throw new Forbidden(o)
            {
                Detail = "action not supported"
            };
        };
    }

    public void Authenticate(string type, IAM.Authentication auth)
    {
        var t = type.ToLower ();        
        An.Remove(t);
        An.Add(t, auth);
    }

    public IAM.Authentication Authenticate(string type)
    {
        // Lowercasing here matches the lowercased keys stored at registration.
        if (An.TryGetValue(type.ToLower(), out var r))
            return r;
        return new Authentication.Unknown(type);
    }

    public void Setup(RallaVia.IExpress o)
    {
        // TryAdd leaves any handler registered before Setup in place.
        An.TryAdd("localhost", new Authentication.Localhost(this));
        An.TryAdd("access",    new Authentication.Access(this));
        An.TryAdd("basic",     new Authentication.Basic(this));
    }
}
