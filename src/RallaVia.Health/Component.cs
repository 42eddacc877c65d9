namespace RallaVia.Health
{
    /// <summary>
    /// Holds the one shared V1 instance handed to every caller.
    /// </summary>
    public record Component
    {
        /// <returns>components from this library.</returns>
        public static readonly IComponent V1 = new V1();
    }
}
