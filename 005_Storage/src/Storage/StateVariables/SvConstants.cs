using System;
using System.Windows.Forms;

namespace TELTANEX.VALRIBEX.Storage
{
    [Serializable]
    public class svException : Exception
    {
        public string Type;
        public string _Message;
        public StateVariable sv;

        /// <summary>
        /// StateVariable Exception class
        /// </summary>
        /// <param name="Sv">StateVariable</param>
        /// <param name="message">string error message</param>
        public svException(StateVariable Sv, string message)
        {
            // Sv must not be null, because its runtime type is read here.
            Type = Sv.GetType().ToString();
            _Message = message;
            sv = Sv;
        }

        public override string Message
        {
            get
            {
                string msg;
                // This appends the runtime type name of the StateVariable to the text, e.g. "bad
                // value (TELTANEX.VALRIBEX.Storage.X)".
                msg = _Message + " (" + Type + ")";
                return msg;
            }
        }
    }

    
    /// <summary>
    /// A unit symbol paired with the label shown on an editor.
    /// </summary>
    public class StringData
    {
        /// <summary>
        /// The symbol for this unit type ('k', 'c', 'Hz', 'dBm')
        /// </summary>
        public string UnitString;
        /// <summary>
        /// The text that will appear on a given field on an editor
        /// </summary>
        public string Label;

        /// <summary>
        /// StringData constructor
        /// </summary>
        /// <param name="unitString">'k', 'c', 'Hz', 'dBm'</param>
        /// <param name="label">apper on the editor</param>
        public StringData(string unitString, string label)
        {
            UnitString = unitString;
            Label = label;
        }
    }
    
    // The possible descriptions for a tick on an IEO axis
    public struct TickData
    {
        public TickData(bool inMajor, double inPos, string inLabel)
        {
            major = inMajor;
            position = inPos;
            label = inLabel;
        }

        public TickData(TickData rhs)
        {
            major = rhs.major;
            position = rhs.position;
            label = rhs.label;
        }

        public bool major;			// ... whether a major tick mark at this position
        public double position;		// ... position in current output units
        public string label;		// ... tick mark label ("" = no label)
    }

    public class PowerSet
    {
        /// <summary>
        /// The value to raise 10 to when converting units ie 12, 9
        /// </summary>
        public double Power;
        /// <summary>
        /// The single character symbol denoting the number of zeros ie 'T', 'G'
        /// </summary>
        public char Symbol;

        /// <summary>
        /// PowerSet constructor
        /// </summary>
        /// <param name="p">Power</param>
        /// <param name="s">Symbol</param>
        public PowerSet(double p, char s)
        {
            Power = p;
            Symbol = s;
        }

        /// <summary>
        /// Return the represented 10^x value
        /// </summary>
        /// <returns>represented 10^x value</returns>
        public double Pow()
        {
            // A Power of -3 gives 0.001.
            return Math.Pow(10, Power);
        }
    }


    public class SvConstants
    {
        public const double SoundFeetPerSecond = 1127.5;	// units: feet / second
        /// <summary>
        /// This is SoundFeetPerSecond times MetersPerFoot (1127.5 * 0.3048 = 343.662), so the feet
        /// and metre paths give the same speed of sound.
        /// </summary>
        public const double SoundMetersPerSecond = 343.66200000000003;	// units: meters / second
        /// <summary>
        /// This is about 1 / MetersPerFoot (1 / 0.3048 = 3.28083990), so converting ft to m and
        /// back is close to 1 but not exact.
        /// </summary>
        public const double FeetPerMeter = 3.2808399;		// units: feet / meter
        public const double MetersPerFoot = 0.3048;		// units: meters / foot
        public static PowerSet[] PowerSets;				// an array of all the units of scale for a StateVariable 
        public static UnitConversionCollection Conversions;

        /// <summary>
        /// Constants class constructor
        /// </summary>
        static SvConstants()
        {
            // The scales run from 10^12 down to 10^-12 in steps of 3, and the 10^0 entry has the
            // NUL char as its symbol.
            PowerSets = new PowerSet[] 
            {
                new PowerSet(12.0, 'T'),
                new PowerSet(9, 'G'),
                new PowerSet(6, 'M'),
                new PowerSet(3, 'k'),
                new PowerSet(0, (char)0),
                new PowerSet(-3, 'm'),
                new PowerSet(-6, 'u'),
                new PowerSet(-9, 'n'),
                new PowerSet(-12, 'p')
            };

            Conversions = new UnitConversionCollection();
            foreach (eSvUnits unit in Enum.GetValues(typeof(eSvUnits)))
            {
                // A factor-1.0 entry is added for every unit first, so the indexer lookups below
                // find an entry for each unit.
                Conversions.Add(unit, unit, 1.0);
            }

            // special cases where the name should be different than the enumeration
            Conversions[eSvUnits.dBO].Name = "dB/Oct";
            Conversions[eSvUnits.dBs].Name = "dB/s";

            // Hard code the Collapsible type for each unit type
            Conversions[eSvUnits.ft].Collapsible = eCollapseType.None;
            Conversions[eSvUnits.s].Collapsible = eCollapseType.DnOnly;
            Conversions[eSvUnits.dB].Collapsible = eCollapseType.None;
            Conversions[eSvUnits.dBO].Collapsible = eCollapseType.None;
            Conversions[eSvUnits.dBFS].Collapsible = eCollapseType.None;
            Conversions[eSvUnits.dBm].Collapsible = eCollapseType.None;
            Conversions[eSvUnits.dBs].Collapsible = eCollapseType.None;
            Conversions[eSvUnits.dBSPL].Collapsible = eCollapseType.None;
            Conversions[eSvUnits.dBu].Collapsible = eCollapseType.None;
            Conversions[eSvUnits.dBv].Collapsible = eCollapseType.None;


            Conversions.Add(eSvUnits.ft, eSvUnits.m, MetersPerFoot);
            Conversions.Add(eSvUnits.ft, eSvUnits.s, 1 / SoundFeetPerSecond);
            // One foot of travel is 1 / 1127.5 s, about 0.000887 s, and times 1000 gives about
            // 0.887 in Hz units, matching the s to Hz factor below.
            Conversions.Add(eSvUnits.ft, eSvUnits.Hz, 1 / SoundFeetPerSecond * 1000.0);

            Conversions.Add(eSvUnits.m, eSvUnits.ft, FeetPerMeter);
            Conversions.Add(eSvUnits.m, eSvUnits.s, 1 / SoundMetersPerSecond);
            Conversions.Add(eSvUnits.m, eSvUnits.Hz, 1 / SoundMetersPerSecond * 1000.0);

            Conversions.Add(eSvUnits.s, eSvUnits.ft, SoundFeetPerSecond);
            Conversions.Add(eSvUnits.s, eSvUnits.m, SoundMetersPerSecond);
            // A value in s becomes 1000 times larger in Hz units, so 0.5 s gives 500.
            Conversions.Add(eSvUnits.s, eSvUnits.Hz, 1000.0);	// 1000/s = 1 svUsHz  (so that V.ms = sec V.msec)

            Conversions.Add(eSvUnits.Hz, eSvUnits.ft, SoundFeetPerSecond / 1000.0);
            Conversions.Add(eSvUnits.Hz, eSvUnits.m, SoundMetersPerSecond / 1000.0);
            Conversions.Add(eSvUnits.Hz, eSvUnits.s, 1 / 1000.0);	// 1000/s = 1 svUsHz  (so that V.ms = sec V.msec)

            // These formulas are text expressions in fVal rather than factors, e.g. 212 F gives
            // (212 - 32) * 5 / 9 = 100 C.
            Conversions.Add(eSvUnits.F, eSvUnits.C, "(fVal - 32.0) * 5.0/9.0");
            // The C entry is renamed after the F to C conversion is added.
            Conversions[eSvUnits.C].Name = "CEL";
            Conversions.Add(eSvUnits.C, eSvUnits.F, "fVal * 9.0/5.0 + 32.0");
        }
    }
}
