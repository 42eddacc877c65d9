/*
 * Publishes one shared V2 instance as the IComponent that other code uses.
 */
using System.Text.Json;
using RallaVia.Native;

namespace RallaVia.License;

public record Component
{
    public static readonly IComponent V2 = new V2();
}
