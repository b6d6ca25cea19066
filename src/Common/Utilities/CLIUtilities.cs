using System.Linq;
using System.Text;

namespace Amazon.Fuel.Common.Utilities
{
    public static class CLIUtilities
    {
        /// <summary>
        /// Joins arguments into one Windows command line. An argument that is empty or holds a space,
        /// tab or quote is quoted; its quotes are escaped and the backslashes before them doubled.
        /// </summary>
        public static string ArgsToCmdline(string[] args)
        {
            return string.Join(" ", args.Select(QuoteArg));
        }

        private static string QuoteArg(string arg)
        {
            if (arg.Length > 0 && arg.IndexOfAny(new[] { ' ', '\t', '"' }) < 0)
            {
                return arg;
            }

            var quoted = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in arg)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }

                quoted.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes).Append(c);
                backslashes = 0;
            }

            return quoted.Append('\\', backslashes * 2).Append('"').ToString();
        }
    }
}
