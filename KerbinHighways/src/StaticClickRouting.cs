/*
 * Decides whether a click on a Kerbal Konstructs static opens one of the add-on's windows. The toll
 * window takes toll plazas and the services window fuel, charge, weighbridge and elevator
 * stations. No click opens either while the UI is hidden, while the pointer is over a window, or
 * while the road editor is open; ConstructionOpen records the last of these.
 */
namespace KerbinHighways
{
    internal static class StaticClickRouting
    {
        internal static bool ConstructionOpen { get; set; }
        internal static bool OpensToll(string serviceAction, bool uiShowing, bool pointerBlocked) => serviceAction == "toll" && Opens(uiShowing, pointerBlocked);
        internal static bool OpensService(string serviceAction, bool uiShowing, bool pointerBlocked) =>
            (serviceAction == "fuel" || serviceAction == "charge" || serviceAction == "weigh" || serviceAction == "elevator") && Opens(uiShowing, pointerBlocked);
        static bool Opens(bool uiShowing, bool pointerBlocked) => uiShowing && !pointerBlocked && !ConstructionOpen;
    }
}
