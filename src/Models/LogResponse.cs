/*
 * The outcome of one log upload for a request: success flag, file name and path, error code and
 * description.
 */
using System;

namespace Brarovo.Front.Api.TallaRel.Models
{
    public class LogResponse
    {
        /// <summary>
        /// Only requestId and isSuccess are required. File name and path are stored as file_name
        /// and file_path, and omitted arguments stay null.
        /// </summary>
        public LogResponse(Guid requestId,
            bool? isSuccess,
            string fileName = null,
            string filePath = null,
            string errorCode = null,
            string description = null)
        {
            this.requestId = requestId;
            this.isSuccess = isSuccess;
            this.file_name = fileName;
            this.file_path = filePath;
            this.errorCode = errorCode;
            this.description = description;
        }

        public Guid requestId { get; set; }
        public bool? isSuccess { get; set; }
        public string file_name { get; set; }
        public string file_path { get; set; }
        public string errorCode { get; set; }
        public string description { get; set; }
    }
}
