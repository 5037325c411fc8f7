/*
 * Adds a "Kerbin Services" section to the game difficulty settings that holds the fuel and
 * charging prices. The bool turns charging of career funds on or off, the two multipliers scale
 * fuel prices from 0 to 5 in steps of 0.1, and the charge price runs from 0 to 0.1 funds per unit
 * in steps of 0.001.
 */
namespace KerbinHighways
{
    public sealed class ServiceSettings : GameParameters.CustomParameterNode
    {
        public override string Title { get { return "Fuel and charging prices"; } }
        public override GameParameters.GameMode GameMode { get { return GameParameters.GameMode.SANDBOX | GameParameters.GameMode.CAREER | GameParameters.GameMode.SCIENCE | GameParameters.GameMode.MISSION; } }
        public override string Section { get { return "Kerbin Services"; } }
        public override string DisplaySection { get { return "Kerbin Services"; } }
        public override int SectionOrder { get { return 1; } }
        /// <summary>
        /// No presets, so the defaults below apply whatever the game difficulty.
        /// </summary>
        public override bool HasPresets { get { return false; } }

        [GameParameters.CustomParameterUI("Charge Career Funds",
            toolTip = "Charge only for resources delivered. Sandbox and Science remain free.")]
        public bool ChargeCareerFunds = true;

        [GameParameters.CustomFloatParameterUI("Liquid Fuel price multiplier", minValue = 0f, maxValue = 5f, stepCount = 51)]
        public float LiquidFuelMultiplier = 1f;

        [GameParameters.CustomFloatParameterUI("Oxidizer price multiplier", minValue = 0f, maxValue = 5f, stepCount = 51)]
        public float OxidizerMultiplier = 1f;

        [GameParameters.CustomFloatParameterUI("Funds per Electric Charge unit", minValue = 0f, maxValue = .1f, stepCount = 101)]
        public float ElectricChargePrice = .01f;
    }
}
