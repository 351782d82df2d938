/*
 * Collects failures in the order they happen and logs each one through the updater as it is added.
 * GetLastError reports the newest failure, or the shared NONE_EXCEPTION when the list is empty,
 * and Reset empties the list.
 */
using System;
using System.Collections;
using System.Linq;

namespace PRIRAVIO.Lineage1
{
    public class ResultInfo
    {
        public static ExceptionInfo NONE_EXCEPTION = new ExceptionInfo(ExceptionCode.NONE, "");

        /// <summary>
        /// Must be non-null before AddException runs, because that method calls PrintLog on it.
        /// </summary>
        private L1UpdateProvider                m_updater       = null;
        private ArrayList                       m_exceptionList = new ArrayList();

        public ResultInfo(L1UpdateProvider updater)
        {
            m_updater = updater;
        }

        public void AddException(ExceptionCode code, string message)
        {
            m_exceptionList.Add(new ExceptionInfo(code, message));

            // For example, code INVALID_PATH with message "x" is logged as "<INVALID_PATH> x".
            m_updater.PrintLog(String.Format("<{0}> {1}", code.ToString(), message));
        }

        public void Reset()
        {
            m_exceptionList.Clear();
        }

        public ExceptionInfo GetLastError()
        {
            if (0 == m_exceptionList.Count)
            {
                return NONE_EXCEPTION;
            }

            
            return m_exceptionList[m_exceptionList.Count-1] as ExceptionInfo;
        }

        /// <summary>
        /// Returns the live list rather than a copy, so a later Reset also empties a list that a
        /// caller is holding.
        /// </summary>
        public ArrayList GetErrors()
        {
            return m_exceptionList;
        }

        
    }
}
