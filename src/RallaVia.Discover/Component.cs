/*
 * Holds one shared V4 instance, exposed as IComponent, for callers to reach discovery.
 */
using System.Collections.Concurrent;
using System.Net.Sockets;

namespace RallaVia.Discover;

public record Component
{
    public Component() { }
    protected Component(Component original) {
    }

    public static readonly IComponent V4 = new V4();
}
