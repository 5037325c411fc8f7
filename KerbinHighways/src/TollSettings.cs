/*
 * A game-parameters page with one switch, off by default, that TollWindow reads when deciding
 * whether barriers demand payment.
 */
namespace KerbinHighways
{
    /// <summary>Game-wide toll policy.</summary>
    public sealed class TollSettings : GameParameters.CustomParameterNode
    {
        [GameParameters.CustomParameterUI("Require toll payments",
            toolTip = "Career toll barriers require payment. Zero-price and disabled plazas remain open.")]
        public bool RequirePayments = false;

        public override string Title => "Toll payments";
        /// <summary>
        /// The page appears in every listed mode, but charging also needs a career game, so
        /// elsewhere the switch changes nothing.
        /// </summary>
        public override GameParameters.GameMode GameMode =>
            GameParameters.GameMode.CAREER | GameParameters.GameMode.SCIENCE
            | GameParameters.GameMode.SANDBOX | GameParameters.GameMode.MISSION;
        public override string Section => "Kerbin Highways";
        public override string DisplaySection => "Kerbin Highways";
        public override int SectionOrder => 1;
        public override bool HasPresets => false;
    }
}
