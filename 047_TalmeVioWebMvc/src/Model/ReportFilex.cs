/*
 * Keeps a report file's path twice: as given, and mapped by SetFilePath to a physical server path
 * under the site's /Repository/ folder.
 */
using System;
using System.Web;

namespace TalmeVio.Web.Mvc.Model
{
    public class ReportFilex
    {
        protected string m_RelativeFilePath;
        protected string m_OriginalFilePath;

        public void SetFilePath(String FilePath, HttpServerUtility Server)
        {
            // Null or empty input is stored unchanged in both fields, and MapPath is not called.
            if (FilePath == null || FilePath.Length == 0)
            {
                m_RelativeFilePath = FilePath;
                m_OriginalFilePath = FilePath;
                return;
            }

            m_RelativeFilePath = FilePath;
            m_OriginalFilePath = Server.MapPath(Path.CombinePath("/Repository/" + FilePath));
        }

        public string RelativeFilePath
        {
            get
            {
                return m_RelativeFilePath;
            }
        }

        public string OriginalFilePath
        {
            get { return m_OriginalFilePath; }
        }
    }   
}
