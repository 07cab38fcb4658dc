/*
 * States a formatting parser reports: more data needed, done, invalid, or data too big.
 */
namespace Umbraco.Deploy.Environments.Http.Formatting.Parsers
{
    internal enum ParserState
    {
        NeedMoreData,
        Done,
        Invalid,
        DataTooBig
    }
}
