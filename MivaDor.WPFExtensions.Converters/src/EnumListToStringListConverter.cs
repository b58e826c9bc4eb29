/*
 * Turns a sequence of enum values into readable strings by splitting each name into words, and
 * turns such strings back into enum values by removing the spaces and parsing them.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Windows.Data;
using System.Linq;

namespace MivaDor.WPFExtensions.Converters
{
	[ValueConversion(typeof(IEnumerable<Enum>), typeof(IEnumerable<string>))]
	public class EnumListToStringListConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			Enum[] enums = value as Enum[] ?? ((System.Collections.IEnumerable)value).Cast<Enum>().ToArray();

			string[] stringOut = new string[enums.Length];

			for (int i = 0; i < enums.Length; i++)
			{
				// Each capital run before a capitalised word, or each word, gets a space after it,
				// so "HTTPServer" becomes "HTTP Server " with a trailing space; digits are not
				// split off.
				stringOut[i] = Regex.Replace(enums[i].ToString(), "([A-Z]+(?=$|[A-Z][a-z])|[A-Z]?[a-z]+)", "$1 ");
			}

		    return stringOut;
		}

		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
		    var strings = value as string[] ?? ((IEnumerable<string>) value).ToArray();

		    var enumsOut = new Enum[strings.Length];

		    for (int i = 0; i < strings.Length; i++)
		    {
		        // Removing every space, the trailing one included, gives back the joined name,
		        // which is then parsed ignoring case.
		        var s = strings[i].Replace(" ", "");

		        enumsOut[i] = (Enum)Enum.Parse(targetType, s, true);
            }

            return enumsOut;
		}
	}
}
