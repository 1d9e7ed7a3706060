/*
 * Fills the format's {0} with "" when number is exactly 1, else "s", so 0 gets plural.
 */
namespace ValnoZa.General
{
    public class Utility
    {
        public static string PluraliseNumString(string format, int number)
        {
            string retval = string.Empty;
			if (number == 1) {
				retval = string.Format(format, "");
			} else {
				retval = string.Format(format, "s");
			}
			return retval;
        }
    }
}
