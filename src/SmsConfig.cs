/*
 * Holds one SMS text together with a list of recipient strings.
 */
using System.Collections.Generic;

namespace RalnoVel.CL
{
    public class SmsConfig
    {
        public string SmsText { get; set; }
        public List<string> Recepients { get; set; }
        public SmsConfig() {
            // Starts empty so callers can add recipients without first creating the list.
            this.Recepients = new List<string>();
        }
    }
}
