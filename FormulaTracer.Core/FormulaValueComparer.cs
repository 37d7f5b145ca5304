/*
 * Evaluates a comparison operator between two cell values with spreadsheet-style coercion. A blank
 * facing a number counts as zero, two values that read as numbers compare numerically, and two
 * booleans compare as booleans. Anything else compares as current-culture text ignoring case.
 * Apply turns the three-way result into the answer for the operator string.
 */
using System;
using System.Globalization;

namespace FormulaTracer.Core
{
    public static class FormulaValueComparer
    {
        /// <summary>
        /// The order of checks matters: numbers are tried before booleans, and a boolean's text
        /// does not parse as a number, so a boolean against a number ends in the text comparison.
        /// Example: null with "&lt;" against 5 gives 0.CompareTo(5) = -1, so the result is true.
        /// </summary>
        public static bool Compare(object left, object right, string operation)
        {
            var leftBlank = IsBlankCellValue(left);
            var rightBlank = IsBlankCellValue(right);
            double number;

            if (leftBlank && TryNumber(right, out number))
            {
                return Apply(0.0.CompareTo(number), operation);
            }

            if (rightBlank && TryNumber(left, out number))
            {
                return Apply(number.CompareTo(0.0), operation);
            }

            double rightNumber;
            if (TryNumber(left, out number) && TryNumber(right, out rightNumber))
            {
                return Apply(number.CompareTo(rightNumber), operation);
            }

            if (left is bool leftBool && right is bool rightBool)
            {
                return Apply(leftBool.CompareTo(rightBool), operation);
            }

            // Null converts to empty text, so two null values compare equal here.
            var leftText = Convert.ToString(left, CultureInfo.CurrentCulture) ?? string.Empty;
            var rightText = Convert.ToString(right, CultureInfo.CurrentCulture) ?? string.Empty;
            return Apply(
                string.Compare(leftText, rightText, StringComparison.CurrentCultureIgnoreCase),
                operation);
        }

        private static bool IsBlankCellValue(object value)
        {
            return value == null || value == DBNull.Value;
        }

        /// <summary>
        /// Strings are parsed too, so "10" compares numerically with 10. The current culture is
        /// tried first, without group separators so a decimal "1.5" is not read as 15 where the
        /// dot groups thousands, then the invariant culture.
        /// </summary>
        private static bool TryNumber(object value, out double number)
        {
            if (value is double)
            {
                number = (double)value;
                return true;
            }

            return double.TryParse(
                       Convert.ToString(value, CultureInfo.CurrentCulture),
                       NumberStyles.Any & ~NumberStyles.AllowThousands,
                       CultureInfo.CurrentCulture,
                       out number) ||
                   double.TryParse(
                       Convert.ToString(value, CultureInfo.InvariantCulture),
                       NumberStyles.Any,
                       CultureInfo.InvariantCulture,
                       out number);
        }

        /// <summary>
        /// Any operator other than the five listed, including null, is treated as equality.
        /// </summary>
        private static bool Apply(int comparison, string operation)
        {
            switch (operation)
            {
                case "<":
                    return comparison < 0;
                case "<=":
                    return comparison <= 0;
                case ">":
                    return comparison > 0;
                case ">=":
                    return comparison >= 0;
                case "<>":
                    return comparison != 0;
                default:
                    return comparison == 0;
            }
        }
    }
}
