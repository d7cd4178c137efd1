namespace Cognex.DataMan.SetupTool.Utils
{
    ///<summary>
    ///The kind of a log entry.
    ///</summary>
    public enum LogType
    {
        ERR
    };
}
