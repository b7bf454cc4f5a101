/*
 * Display helpers: two read values attached to enum members by custom attributes, and one formats
 * a double with an SI prefix. The attribute lookups use the enum value's name to find its field
 * and return the first matching attribute, with a fallback when there is none. The number
 * formatter picks a prefix from the power of ten, in groups of three decades, then scales and
 * rounds.
 */
using System;
using System.Windows.Media;

namespace QualaLix.Model
{
    public static class Extensions
    {
        /// <summary>
        /// Only attributes declared directly on the enum member are read (inherit is false); null
        /// is returned when the member has no StringValueAttribute.
        /// </summary>
        public static string GetStringValue(this Enum value)
        {
            // Get the type
            Type type = value.GetType();

            // Get fieldinfo for this type
            System.Reflection.FieldInfo fieldInfo = type.GetField(value.ToString());

            // Get the stringvalue attributes
            StringValueAttribute[] attribs = fieldInfo.GetCustomAttributes(typeof(StringValueAttribute), false) as StringValueAttribute[];

            // Return the first if there was a match.
            return attribs.Length > 0 ? attribs[0].StringValue : null;
        }

        /// <summary>
        /// Falls back to black (0, 0, 0) when the member has no ColourValueAttribute, so callers
        /// always get a Color.
        /// </summary>
        public static Color GetColourValue(this Enum value)
        {
            // Get the type
            Type type = value.GetType();

            // Get fieldinfo for this type
            System.Reflection.FieldInfo fieldInfo = type.GetField(value.ToString());

            // Get the colourvalue attributes
            ColourValueAttribute[] attribs = fieldInfo.GetCustomAttributes(typeof(ColourValueAttribute), false) as ColourValueAttribute[];

            // Return the first if there was a match.
            return attribs.Length > 0 ? attribs[0].ColourValue : Color.FromRgb(0, 0, 0);
        }

        /// <summary>
        /// decimalPlaces goes to Math.Round on the scaled value, so zeros are not padded: 1500 with
        /// 2 places gives "1.5k". Negative numbers keep their sign, e.g. -4700 gives "-4.7k", and
        /// zero returns "0".
        /// </summary>
        public static string ToEngineeringNotation(this double d, int decimalPlaces = 2)
        {
            // decade is the power of ten of the magnitude, e.g. 4700 gives floor(3.67) = 3; it is
            // computed before the NaN and infinity checks but only used on the finite, non-zero
            // paths.
            Double decade = Math.Floor(Math.Log10(Math.Abs(d)));

            if (Double.IsNaN(d))
                return "NaN";

            if (Double.IsInfinity(d))
                return String.Format("{0}", d);

            // Magnitudes of 1 and above: decades 0–2 stay unscaled, 3–5 use k, and so on; any
            // decade of 24 or more falls to the default Y scale, so 1e27 prints as "1000Y".
            if (Math.Abs(d) >= 1)
            {
                Double SIconversion;
                String SIsymbol;

                switch ((Int32)decade)
                {
                    case 0: case 1: case 2:
                        SIconversion = 1; SIsymbol = "";
                        break;
                    case 3: case 4: case 5:
                        SIconversion = 1e-3; SIsymbol = "k";
                        break;
                    case 6: case 7: case 8:
                        SIconversion = 1e-6; SIsymbol = "M";
                        break;
                    case 9: case 10: case 11:
                        SIconversion = 1e-9; SIsymbol = "G";
                        break;
                    case 12: case 13: case 14:
                        SIconversion = 1e-12; SIsymbol = "T";
                        break;
                    case 15: case 16: case 17:
                        SIconversion = 1e-15; SIsymbol = "P";
                        break;
                    case 18: case 19: case 20:
                        SIconversion = 1e-18; SIsymbol = "E";
                        break;
                    case 21: case 22: case 23:
                        SIconversion = 1e-21; SIsymbol = "Z";
                        break;
                    default:
                        SIconversion = 1e-24; SIsymbol = "Y";
                        break;
                }
                // Rounding happens after the prefix is chosen, so 999.996 rounds to "1000" rather
                // than moving up to "1k".
                return String.Format("{0}{1}", (Math.Round(d * SIconversion, decimalPlaces)).ToString(), SIsymbol);
            }
            else if (Math.Abs(d) > 0)
            {
                Double SIconversion;
                String SIsymbol;

                // Magnitudes between 0 and 1: 0.00047 has decade floor(-3.33) = -4, is scaled by
                // 1e6 and prints as "470µ"; decades of -22 and below share the default y scale.
                switch ((Int32)decade)
                {
                    case -1: case -2: case -3:
                        SIconversion = 1e3; SIsymbol = "m";
                        break;
                    case -4: case -5: case -6:
                        SIconversion = 1e6; SIsymbol = "µ";
                        break;
                    case -7: case -8: case -9:
                        SIconversion = 1e9; SIsymbol = "n";
                        break;
                    case -10: case -11: case -12:
                        SIconversion = 1e12; SIsymbol = "p";
                        break;
                    case -13: case -14: case -15:
                        SIconversion = 1e15; SIsymbol = "f";
                        break;
                    case -16: case -17: case -18:
                        SIconversion = 1e18; SIsymbol = "a";
                        break;
                    case -19: case -20: case -21:
                        SIconversion = 1e21; SIsymbol = "z";
                        break;
                    default:
                        SIconversion = 1e24; SIsymbol = "y";
                        break;
                }
                return String.Format("{0}{1}", (Math.Round(d * SIconversion, decimalPlaces)).ToString(), SIsymbol);
            }
            else
                return "0";
        }
    }
}
