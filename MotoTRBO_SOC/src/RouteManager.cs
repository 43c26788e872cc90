using System;
using System.Net;
using NorviLin;

namespace MotoTRBO_SOC
{
    /// <summary>
    /// Keeps the routes from this PC to the radios through the radio gateways' interfaces. A
    /// failing route command is logged, never thrown.
    /// </summary>
    public class RouteManager
    {
        public RouteManager()
        {
            try
            {
                RoutingUtils.UpdateRoutes(MotoTRBO_GW.cfg.masterRadioIP, MotoTRBO_GW.cfg.capPlus);
            }
            catch (Exception e)
            {
                Utils.ConsWrite(DebugMSG_Type.Routes, "UpdateRoutes failed: " + e.Message);
            }
        }

        /// <summary>
        /// The registration came in on this PC's address of a radio gateway's interface; the radio
        /// gateway is the address before it.
        /// </summary>
        public static void RegisterRouteARS(String radioID, IPEndPoint interfaceReceived)
        {
            AddRoute(radioID, RadioUtils.GetReverse_Interface(interfaceReceived.Address.ToString()));
        }

        /// <summary>
        /// Route through the master radio.
        /// </summary>
        public static void RegisterRouteARS(String radioID)
        {
            AddRoute(radioID, MotoTRBO_GW.cfg.masterRadioIP);
        }

        private static void AddRoute(String radioID, String gatewayIP)
        {
            try
            {
                RoutingUtils.addRoute(radioID, gatewayIP, RadioUtils.GetInterfaceID(gatewayIP));
            }
            catch (Exception e)
            {
                Utils.ConsWrite(DebugMSG_Type.Routes, "Route for " + radioID + " via " + gatewayIP + " failed: " + e.Message);
            }
        }
    }
}
