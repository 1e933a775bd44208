/*
 * Two enums for log collection: the kind of a log path and the kind of filter applied.
 */
namespace ObveRio.Model.LogCollector
{
    public enum LogPathType
    {
        TYPE_FOLDER,
        TYPE_REGKEY
    }

    public enum FilterType
    {
        FILTER_ALL,
        FILTER_PREFIX,
        FILTER_POSTFIX,
        FILTER_SINGLEFILE,
        FILTER_PRE_POST_MATCH
    }
}
