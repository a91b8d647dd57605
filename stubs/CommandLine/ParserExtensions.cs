// Stand-in for CommandLineParser 1.9's Parser.ParseArgumentsStrict(args, options, onFail):
// version 1.9 is not served here, so this adapter hands the call on to CommandLineParser 2.9.1.
using System;
using System.Linq;

namespace CommandLine
{
    public static class ParserExtensions
    {
        // Fills the given options object from args with 2.9.1's parser; calls onFail when parsing reports errors.
        public static bool ParseArgumentsStrict<T>(this Parser parser, string[] args, T options, Action onFail)
            where T : new()
        {
            ParserResult<T> result = parser.ParseArguments(() => options, args);
            var notParsed = result as NotParsed<T>;
            if (notParsed != null && notParsed.Errors.Any())
            {
                onFail?.Invoke();
                return false;
            }

            return true;
        }
    }
}
