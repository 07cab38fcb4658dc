namespace Umbraco.Deploy.Environments.Http.Formatting.Parsers.AspNet
{
    /// <summary>
    /// Specifies a state in the parsing of MIME multipart data.
    /// </summary>
    internal enum ParserState
    {
        /// <summary>
        /// More input is required before parsing can finish.
        /// </summary>
        NeedMoreData,
        Done,
        Invalid,
        DataTooBig
    } ;
}
