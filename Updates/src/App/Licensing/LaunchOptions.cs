/*
 * Turns launch arguments into a map from name to value.
 */
using System;
using System.Collections.Generic;

namespace App.Licensing
{
    public static class LaunchOptions
    {
        /// <summary>
        /// The name=value arguments the app was started with.
        /// </summary>
        public static Dictionary<string, string> GetValues()
        {
            Dictionary<string, string> values = new Dictionary<string, string>();
            foreach (string argument in Environment.GetCommandLineArgs())
            {
                int separator = argument.IndexOf('=');
                // Splits at the first '=', so --mode=a=b gives mode mapped to a=b. Leading dashes
                // are stripped from the name, later duplicates win, and arguments with no name
                // before the '=' are skipped.
                if (separator > 0) values[argument.Substring(0, separator).TrimStart('-')] = argument.Substring(separator + 1);
            }
            return values;
        }
    }
}
