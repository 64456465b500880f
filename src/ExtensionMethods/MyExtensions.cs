/*
 * Extension method that returns a copy of a string with every character removed that
 * char.IsWhiteSpace matches, so "a b\tc" becomes "abc".
 */
using System;
using System.Linq;
using System.Windows.Controls;

namespace ExtensionMethods
{
    public static class MyExtensions
    {
        public static string ExceptBlanks(this string str)
        {
            // A capacity of the input length is always enough, since the result is never longer;
            // str must not be null.
            var builder = new System.Text.StringBuilder(str.Length);

            for (int i = 0; i < str.Length; ++i)
            {
                var ch = str[i];
                if (!char.IsWhiteSpace(ch))
                {
                    builder.Append(ch);
                }
            }

            return builder.ToString();
        }
    }
}
