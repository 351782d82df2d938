/*
 * Defines numbered failure codes and an immutable pair that holds one code with its message.
 * ResultInfo builds one pair for each recorded failure and hands back the shared NONE pair when
 * nothing has failed.
 */
namespace PRIRAVIO.Lineage1
{
    public enum ExceptionCode
    {
        /// <summary>
        /// NONE is the code that ResultInfo.GetLastError reports through NONE_EXCEPTION when its
        /// list is empty.
        /// </summary>
        NONE = 0,
        CONNECTION_FAILURE_TO_SERVER    = 1,
        FAIL_TO_RECEIVE_DATA_FROM_SERVER  = 2,
        FAIL_TO_DECOMPRESS_FILE         = 3,
        INVALID_DOWNLOAD_STATE          = 4,
        FAIL_TO_CREATE_PATH             = 5,
        FAIL_TO_DELETE_FILE             = 6,        
        INVALID_FILE_SIZE               = 7,
        FAIL_TO_WRITE_TIMESTAMP_FILE    = 8,
        FAIL_TO_READ_LOCAL_FILE         = 9,
        MISMATCH_PROTOCOL               = 10,
        INVALID_PATH                    = 11,
        EXCEED_FILE_NAME                = 12,
        FAIL_TO_PACK                    = 13,
        PACKING_LIBRARY_INTERNAL_ERROR  = 14,
    }

    /// <summary>
    /// Both fields are set only in the constructor and have no setters, so a pair never changes
    /// after creation.
    /// </summary>
    public class ExceptionInfo
    {
        private ExceptionCode m_code;
        private string m_message;

        public ExceptionInfo(ExceptionCode code, string message)
        {
            m_code = code;
            m_message = message;
        }

        public ExceptionCode GetCode()
        {
            return m_code;
        }

        public string GetMessage()
        {
            return m_message;
        }
    }

    
}
