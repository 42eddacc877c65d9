/*
 * Hands out a new Service component instance on each call.
 */
using RallaVia.Compoenet;

namespace RallaVia
{
	public static class SensorV2
    {
		#region Compoenents

		public static IComponent Service()
        {
            // Fully qualified because SensorV2 alone would bind to this enclosing class.
            return new RallaVia.Compoenet.SensorV2.Service();
        }

        #endregion
	}
}
