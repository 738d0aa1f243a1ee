/*
 * One HTTP GET job. Run downloads the URL in Args and stores either the body or the exception
 * message. Status moves from Idle to Done or to Error.
 */
using System;

namespace BravoZa
{
    public class WebRequest
    {
        public enum JobStatus
        {
            Idle,
            Done,
            Error
        }

        /// <summary>
        /// Readers should take this lock to see a Response and Status pair written together.
        /// </summary>
        public readonly object Lock = new object();
        public int Id { get; set; }
        public string Args { get; set; }
        public DateTime Created { get; private set; } = DateTime.Now;
        public JobStatus Status { get; private set; } = JobStatus.Idle;
        public string Response { get; private set; } = "";

        public void Run()
        {
            try
            {
                var webClient = new System.Net.WebClient();
                webClient.Headers.Clear();
                webClient.Headers.Add("user-agent", "valdeRia DLL");
                // Args is used whole as the address. The tests also pass file: URIs here.
                var response = webClient.DownloadString(Args);
                webClient.Dispose();
                lock (Lock)
                {
                    Response = response;
                    Status = JobStatus.Done;
                }
            }
            catch (Exception e)
            {
                lock (Lock)
                {
                    // On failure Response holds the exception's message instead of a body.
                    Response = e.Message;
                    Status = JobStatus.Error;
                }
            }
        }
    }
}
