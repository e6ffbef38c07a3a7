/*
 * Holds the shape of the JSON config: a serial port name plus a list of alert files, each with
 * recipients that have a phone number and day and hour limits, all as strings. The constructors
 * set every string to empty, so a property missing from the JSON stays empty rather than null; the
 * arrays get no default.
 */
using System.IO.Ports;
using System.Text.Json;
using System.Management;
using Partial_Key_Verification_Lib;

namespace RalnoVel.CL
{
    class ConfigFileClass
    {
        public string PortName { get; set; }
        public AlertFileConfig[] alertConfig { get; set; }
        public ConfigFileClass()
        {
            this.PortName = "";
        }
    }
    class AlertFileConfig
    {
        public string alertFileName { get; set; }
        public Recepients[] recepients { get; set; }
        public AlertFileConfig()
        {
            this.alertFileName = "";
        }
    }
    class Recepients
    {
        public string SrNo { get; set; }
        public string PhNo { get; set; }
        /// <summary>
        /// DaysFrom takes "ALL" or a three-letter code such as "MON", and HrsFrom takes "ANY" or an
        /// hour number, as CheckSchedule reads them.
        /// </summary>
        public string DaysFrom { get; set; }
        public string DaysTo { get; set; }
        public string HrsFrom { get; set; }
        public string HrsTo { get; set; }
        public Recepients()
        {
            this.SrNo = "";
            this.PhNo = "";
            this.DaysFrom = "";
            this.DaysTo = "";
            this.HrsFrom = "";
            this.HrsTo = "";
        }
    }
}
