/*
 * Result of sendFormData: success flag, final request URI, body text and status code.
 */
namespace solvetra.classes.Models
{
    public class ResponseData
    {
        public bool isSuccess { get; set; }
        public string requestUri { get; set; }
        public string stringContent { get; set; }
        public int status { get; set; }
    }
}
