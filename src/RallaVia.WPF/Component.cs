/*
 * Offers a static factory that passes a WPF Application to a new V4, returned as IComponent.
 */
using RallaVia.WPF3;
using System.Windows;
using System.Net.NetworkInformation;
using Text = System.Text;
using System.IO.Pipes;
using System.Windows.Controls;

namespace RallaVia.WPF {
    public class Component {
        public static IComponent V4(System.Windows.Application UI) {
            // Each call creates a separate instance; nothing is cached or shared between calls.
            return new V4(UI);
        }
    }

}
